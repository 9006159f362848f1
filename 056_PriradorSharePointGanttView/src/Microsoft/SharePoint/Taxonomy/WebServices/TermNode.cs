/*
 * Models one taxonomy term as a bindable tree node and converts between nodes and the "label|id"
 * text form, with entries separated by ";#". ParseAll turns such text into flat nodes and
 * ToTaxonomyString writes them back, while FindTermNodeById and FindTermNodeByLabel walk nested
 * Children depth first. Identity rests on Id: CompareTo orders by it, and Equals, GetHashCode and
 * both operators are built on CompareTo, so separately created nodes with the same Id count as
 * equal.
 */
namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Text;

    public class TermNode : IComparable, INotifyPropertyChanged
    {
        #region Class methods
        public TermNode()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Null is a valid third value besides true and false, and the setter treats it like any
        /// other value when testing for a change.
        /// </summary>
        private bool? isChecked;

        private List<string> paths;
        private string id;
        private string defaultLabel;

        public List<TermNode> Children { get; set; }

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                // Raises PropertyChanged only on a real change, whereas the DefaultLabel, Id and
                // Paths setters below raise it on every assignment, even of the same value.
                if (value != isChecked)
                {
                    isChecked = value;
                    NotifyPropertyChanged("IsChecked");
                }
            }
        }

        public override string ToString()
        {
            return this.DisplayLabel;
        }

        /// <summary>
        /// Built from DefaultLabel and the first path with a space between, e.g. label "Red" and
        /// Paths ["X", "Y"] give "Red X"; it raises no change event of its own when its inputs
        /// change.
        /// </summary>
        public string DisplayLabel
        {
            get
            {
                if (this.Paths != null && this.Paths.Count > 0)
                {
                    return this.DefaultLabel + " " + this.Paths[0];
                }

                return this.DefaultLabel;
            }
        }

        public string DefaultLabel
        {
            get { return defaultLabel; }
            set
            {
                defaultLabel = value;
                this.NotifyPropertyChanged("DefaultLabel");
                
            }
        }

        public string Id
        {
            get { return id; }
            set
            {
                id = value;
                this.NotifyPropertyChanged("Id");
                
            }
        }

        public List<string> Paths
        {
            get { return paths; }
            set
            {
                paths = value;
                this.NotifyPropertyChanged("Paths");
                
            }
        }
        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Does nothing while no handler is attached.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region IComparable Members

        /// <summary>
        /// A null or non-TermNode argument gives -1. A null Id sorts after any real one, and two
        /// null Ids compare equal. Otherwise the Id strings decide, except that when both Ids are
        /// the string form of Guid.Empty and this label is non-null, the labels decide, so nodes
        /// without a real Id are told apart by label.
        /// </summary>
        public int CompareTo(object obj)
        {
            TermNode node = obj as TermNode;
            if (node != null)
            {
                if (this.Id == null)
                {
                    return node.Id == null ? 0 : 1;
                }
                if (node.Id == null)
                {
                    return -1;
                }

                int nCmp = this.Id.CompareTo(node.Id);
                if (nCmp == 0 && this.Id == Guid.Empty.ToString() && this.DefaultLabel != null)
                {
                    return this.DefaultLabel.CompareTo(node.DefaultLabel);
                }

                return nCmp;
            }

            return -1;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Equal exactly when CompareTo returns 0, so two nodes sharing an Id other than the empty
        /// Guid are equal whatever their labels, and null is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return this.CompareTo(obj) == 0;
        }

        /// <summary>
        /// Hashes Id only; nodes that are equal under Equals always share an Id, or both lack one,
        /// so they always share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.Id != null)
            {
                return this.Id.GetHashCode();
            }

            // All null-Id nodes are equal and share one hash.
            return 0;
        }

        /// <summary>
        /// Object.Equals gives true for two nulls and false when only one is null, and otherwise
        /// calls the overridden Equals, so these operators never call a method on a null operand.
        /// </summary>
        public static bool operator ==(TermNode obj1, TermNode obj2)
        {
            return Object.Equals(obj1, obj2);
        }

        public static bool operator !=(TermNode obj1, TermNode obj2)
        {
            return !Object.Equals(obj1, obj2);
        }

        /// <summary>
        /// Searches depth first, each parent before its children, and returns the first match in
        /// list order; a null or empty id returns null at once, which lets the loader send
        /// top-level replies to its root list.
        /// </summary>
        public static TermNode FindTermNodeById(List<TermNode> items, string currentItemId)
        {
            if (String.IsNullOrEmpty(currentItemId))
            {
                return null;
            }

            TermNode child;
            foreach (TermNode item in items)
            {
                if (item.Id == currentItemId)
                {
                    return item;
                }

                if (item.Children != null)
                {
                    child = FindTermNodeById(item.Children, currentItemId);
                    if (child != null)
                    {
                        return child;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same walk as FindTermNodeById but on an exact DefaultLabel match; a null items list
        /// returns null, and a null tag matches the first node whose label is null.
        /// </summary>
        public static TermNode FindTermNodeByLabel(List<TermNode> items, string tag)
        {
            if (items == null)
            {
                return null;
            }

            TermNode child;
            foreach (TermNode item in items)
            {
                if (tag == item.DefaultLabel)
                {
                    return item;
                }

                if (item.Children != null)
                {
                    child = FindTermNodeByLabel(item.Children, tag);
                    if (child != null)
                    {
                        return child;
                    }
                }
            }

            return null;

        }

        /// <summary>
        /// Writes "label|id", e.g. "Red|42", the form ParseAll reads back.
        /// </summary>
        public string ToTaxonomyString()
        {
            return String.Format("{0}|{1}", this.DefaultLabel, this.Id);
        }

        /// <summary>
        /// Joins each non-null term's label|id with ";#" between entries only, e.g.
        /// "Red|1;#Blue|2"; null or empty input gives an empty string.
        /// </summary>
        public static string ToTaxonomyString(IEnumerable<TermNode> terms)
        {
            if (terms == null)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            foreach (TermNode term in terms)
            {
                if (term == null)
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append(";#");
                }

                builder.Append(term.ToTaxonomyString());
            }

            return builder.ToString();
        }

        /// <summary>
        /// Unlike ToTaxonomyString, every label is followed by "; ", so the result keeps a trailing
        /// separator, e.g. "Red; Blue; ".
        /// </summary>
        public static string ToDisplayString(IEnumerable<TermNode> terms)
        {
            if (terms == null)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            foreach (TermNode term in terms)
            {
                if (term == null)
                {
                    continue;
                }

                builder.AppendFormat("{0}; ", term.DefaultLabel);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns only the first well-formed entry, or null when the text holds none.
        /// </summary>
        public static TermNode Parse(string text)
        {
            var nodes = ParseAll(text);
            if (nodes.Length > 0)
            {
                return nodes[0];
            }

            return null;
        }

        /// <summary>
        /// Splits on ";#" and then at the first '|' of each part, so an Id may itself contain '|',
        /// and parts with no '|' are dropped. For example "Red|1;#junk;#Blue|2" yields Red/1 and
        /// Blue/2. The nodes come back with no Children or Paths.
        /// </summary>
        public static TermNode[] ParseAll(string text)
        {
            var result = new List<TermNode>();
            if (!String.IsNullOrEmpty(text))
            {
                var terms = text.Split(new string[] { ";#" }, StringSplitOptions.None);
                foreach (var term in terms)
                {
                    var indexOfVerticalBar = term.IndexOf('|');
                    if (indexOfVerticalBar == -1)
                    {
                        continue;
                    }

                    var node = new TermNode
                    {
                        DefaultLabel = term.Substring(0, indexOfVerticalBar),
                        Id = term.Substring(indexOfVerticalBar + 1)
                    };

                    result.Add(node);
                }
            }

            return result.ToArray();
        }
        #endregion
    }
}
