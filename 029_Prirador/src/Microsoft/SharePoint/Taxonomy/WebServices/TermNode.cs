/*
 * Represents one node of a term tree that can be bound to a view, searched, and written to or read
 * from a text form. Each node has an Id, a DefaultLabel, optional Paths and a Children list, and
 * most setters notify listeners through PropertyChanged. Equality and ordering go by Id, with
 * labels breaking ties only between nodes whose Id is the string form of Guid.Empty. The static
 * finders walk the tree depth first, and ToTaxonomyString and ParseAll write and read "label|id"
 * pairs joined by ";#".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;


namespace Microsoft.SharePoint.Taxonomy.WebServices
{
	public class TermNode : IComparable, INotifyPropertyChanged
	{
		/// <summary>
		/// Nullable, so the check state can be left unset; IsChecked raises a change only when the
		/// value actually differs.
		/// </summary>
		private bool? _isChecked;

        private List<string> _paths;

		private string _label;

		private string _id;

		private bool _allowForSelection;

		#region INotifyPropertyChanged Members

		private void RaisePropertyChangedEvent(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

        /// <summary>
		/// Occurs when a property value changes.
        /// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion

        public TermNode()
        {
        }

		/// <summary>
		/// Null when a node has no child list; both finders skip such nodes instead of descending.
		/// </summary>
		private List<TermNode> _children;
		public List<TermNode> Children
		{
			get
			{
				return _children;
			}
			set
			{
				_children = value;
			}
		}

        public bool? IsChecked
		{
			get
			{
				return _isChecked;
			}
			set
			{
				// Notifies only on a real change, unlike the other setters, which raise
				// PropertyChanged on every assignment even when the value is the same.
				if (value != _isChecked)
				{
					_isChecked = value;
					RaisePropertyChangedEvent("IsChecked");
				}
			}
		}

        public override string ToString()
        {
            return DisplayLabel;
        }

        /// <summary>
        /// Gets the display label.
        /// </summary>
        /// <value>The display label.</value>
        public string DisplayLabel
        {
            get 
            {
                // Only the first path is shown: DefaultLabel "Apple" with Paths ["Fruit"] gives
                // "Apple Fruit"; with null or empty Paths the label alone is returned.
                if (Paths != null && Paths.Count > 0)
                {
                    return DefaultLabel + " " + Paths[0];
                }
                return DefaultLabel;
            }
        }

		public string DefaultLabel
		{
			get
			{
				return _label;
			}
			set
			{
				_label = value;
				RaisePropertyChangedEvent("DefaultLabel");
			}
		}

        public string Id
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value;
				RaisePropertyChangedEvent("Id");
			}
		}

        public bool AllowForSelection
		{
			get
			{
				return _allowForSelection;
			}
			set
			{
				_allowForSelection = value;
				RaisePropertyChangedEvent("AllowForSelection");
			}
		}

        /// <summary>
        /// Gets or sets the paths.
        /// </summary>
        /// <value>The paths.</value>
        public List<string> Paths
        {
            get
            {
                return _paths;
            }
            set
            {
                _paths = value;
                RaisePropertyChangedEvent("Paths");
            }
        }

        /// <summary>
        /// Nodes without an Id sort after those with one, two Id-less nodes compare equal, and any
        /// object that is not a TermNode, null included, compares as -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            var term = obj as TermNode;
            if (term != null)
            {
                if (this.Id == null)
                {
                    return term.Id == null ? 0 : 1;
                }
                if (term.Id == null)
                {
                    return -1;
                }
                
                int result = this.Id.CompareTo(term.Id);
                if (result == 0)
                {
                    // Equal Ids fall back to labels only when the Id is Guid.Empty's string and
                    // this node's label is set; with a null label here the result stays 0.
                    if (Id == Guid.Empty.ToString() && this.DefaultLabel != null)
                    {
                        return this.DefaultLabel.CompareTo(term.DefaultLabel);
                    }
                }
                return result;
            }
            return -1;
        }

        /// <summary>
        /// Equality follows CompareTo, so two nodes with the same Id are equal even when their
        /// labels differ, except for the Guid.Empty case above.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (this.CompareTo(obj) == 0);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            // Hashes by Id so that equal terms hash alike. All null-Id terms are equal and
            // share one hash.
            if (Id != null)
            {
                return Id.GetHashCode();
            }
            return 0;
        }

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="obj1">The obj1.</param>
        /// <param name="obj2">The obj2.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator ==(TermNode obj1, TermNode obj2)
        {
            // object.Equals handles reference identity and null on either side before calling the
            // Equals override, so comparing a node with null through == does not throw.
            return object.Equals(obj1, obj2);
        }

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="obj1">The obj1.</param>
        /// <param name="obj2">The obj2.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator !=(TermNode obj1, TermNode obj2)
        {
            return !object.Equals(obj1, obj2);
        }

		public static TermNode FindTermNodeById(List<TermNode> items, string currentItemId)
		{
			// A null or empty id never matches, even a node whose Id is empty; the list itself
			// must not be null.
			if (String.IsNullOrEmpty(currentItemId))
			{
				return null;
			}

			// Preorder depth-first search: a node is tested before its children, and the first
			// match in that order is returned.
			foreach (var item in items)
			{
				if (item.Id == currentItemId)
				{
					return item;
				}
				else
				{
					if (item.Children != null)
					{
						TermNode childItem = FindTermNodeById(item.Children, currentItemId);
						if (childItem != null)
						{
							return childItem;
						}
					}
				}
			}

			return null;
		}

        public static TermNode FindTermNodeByLabel(List<TermNode> items, string tag)
        {
            // Unlike the id search, a null list returns null and a null tag is allowed, matching
            // the first node whose DefaultLabel is null.
            if (items == null)
            {
                return null;
            }

            foreach (var item in items)
            {
                if (tag == item.DefaultLabel)
                {
                    return item;
                }
                else
                {
                    if (item.Children != null)
                    {
                        TermNode childItem = FindTermNodeByLabel(item.Children, tag);
                        if (childItem != null)
                        {
                            return childItem;
                        }
                    }
                }
            }

            return null;
        }
        public string ToTaxonomyString()
        {
            // Label and Id separated by '|': label "Apple" with Id "7" gives "Apple|7"; a null
            // field becomes empty text.
            return string.Format("{0}|{1}", DefaultLabel, Id);
        }

        public static string ToTaxonomyString(IEnumerable<TermNode> terms)
        {
            if (terms == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var term in terms)
            {
                // Null entries are skipped and ";#" goes only between written terms, so A|1 and
                // B|2 give "A|1;#B|2".
                if (term != null)
                {
                    if (sb.Length > 0)
                        sb.Append(";#");
                    sb.Append(term.ToTaxonomyString());
                }
            }
            return sb.ToString();
        }
        public static string ToDisplayString(IEnumerable<TermNode> terms)
        {
            if (terms == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var term in terms)
            {
                if (term != null)
                {
                    // Every label, the last one too, is followed by "; ", so two terms give "A; B;
                    // ".
                    sb.AppendFormat("{0}; ", term.DefaultLabel);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the first term ParseAll finds, or null when the text yields none.
        /// </summary>
        public static TermNode Parse(string text)
        {
            var terms = ParseAll(text);
            if (terms.Length == 0)
            {
                return null;
            }
            return terms[0];
        }
        /// <summary>
        /// Reverses ToTaxonomyString as long as no label holds '|' and no label or Id holds ";#";
        /// null or empty text gives an empty array.
        /// </summary>
        public static TermNode[] ParseAll(string text)
        {
            var result = new List<TermNode>();
            if (!String.IsNullOrEmpty(text))
            {
                foreach (var s in text.Split(new string[] { ";#" }, StringSplitOptions.None))
                {
                    // Pieces without '|' are dropped. Splitting at the first '|' means an Id may
                    // hold '|' but a label cannot: "A|1;#x;#B|2|3" gives A with Id "1" and B with
                    // Id "2|3".
                    int labelTermIdDelimiterIndex = s.IndexOf('|');
                    if (labelTermIdDelimiterIndex != -1)
                    {
                        TermNode t = new TermNode()
                        {
                            DefaultLabel = s.Substring(0, labelTermIdDelimiterIndex)
                        ,
                            Id = s.Substring(labelTermIdDelimiterIndex + 1)
                        };
                        result.Add(t);
                    }
                }
            }
            return result.ToArray();
        }
    }
}
