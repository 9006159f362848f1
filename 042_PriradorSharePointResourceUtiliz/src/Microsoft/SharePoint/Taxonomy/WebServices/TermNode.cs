/*
 * Models a taxonomy term for a tree view and converts terms to and from the delimited "label|id"
 * text used for taxonomy values. Each node holds a label, an id, optional paths and children, and
 * raises PropertyChanged when its settable properties are assigned, so bound controls refresh.
 * Identity is based on Id: CompareTo, Equals, GetHashCode and the equality operators all go
 * through it, and the label breaks ties only for the empty-GUID id. The static helpers search a
 * node forest depth-first and format or parse lists of terms separated by ";#".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;


namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    #region Controls

    /// <summary>
    /// Represents a taxonomy term including its decendents. Can be used as the ItemsSource for a TreeView.
    /// </summary>
    public class TermNode : IComparable, INotifyPropertyChanged
    {
        private bool? _isChecked;
        private List<string> _paths;
        private string _id;
        private string _defaultLabel;
        public TermNode()
        {
        }

        /// <summary>
        /// Child terms; null means a leaf, and both search helpers check for it before recursing.
        /// </summary>
        public List<TermNode> Children { get; set; }

        public bool? IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Notification fires only when the value actually changes, including changes to
                // and from null.
                if (value != _isChecked)
                {
                    _isChecked = value;
                    OnPropertyChanged("IsChecked");
                }
            }
        }

        public override string ToString()
        {
            return DisplayLabel;
        }
        /// <summary>
        /// Appends the first path after the label when any paths exist, e.g. label "Oak" with paths
        /// ["Trees"] gives "Oak Trees". ToString returns this same text.
        /// </summary>
        public string DisplayLabel
        {
            get
            {
                if (Paths != null && Paths.Count > 0)
                    return DefaultLabel + " " + Paths[0];
                else
                    return DefaultLabel;
            }
        }
        public string DefaultLabel
        {
            get { return _defaultLabel; }
            // Unlike IsChecked, DefaultLabel, Id and Paths raise PropertyChanged on every
            // assignment, even when the value is unchanged.
            set
            {
                _defaultLabel = value;
                OnPropertyChanged("DefaultLabel");
            }
        }

        public string Id
        {
            get { return _id; }
            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
        }

        public List<string> Paths
        {
            get { return _paths; }
            set { _paths = value; OnPropertyChanged("Paths"); }
        }

        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #region Implementation of INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Nodes with a null Id sort after those with an Id, two null Ids compare equal, and
        /// otherwise Ids are compared as strings. Labels break the tie only when both Ids equal the
        /// empty-GUID string and this node's label is non-null. Anything that is not a TermNode
        /// compares as -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            var term = obj as TermNode;
            if (term != null)
            {
                if (Id == null)
                    return term.Id == null ? 0 : 1;
                if (term.Id == null)
                    return -1;

                int idCompare = Id.CompareTo(term.Id); 
                if (idCompare == 0 &&  Id == Guid.Empty.ToString() &&  DefaultLabel != null)
                {
                    return DefaultLabel.CompareTo(term.DefaultLabel);
                }
                else
                {
                    return idCompare;
                }
            }
            return -1;
        }
        /// <summary>
        /// Equality means CompareTo returns 0, so a null or non-TermNode argument is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return CompareTo(obj) == 0;
        }
        /// <summary>
        /// Hashes on Id alone. Equal nodes always have the same Id (or both null), so they always
        /// hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            if (Id != null)
                return Id.GetHashCode();
            return 0;
        }
        /// <summary>
        /// Object.Equals returns true for two nulls and false for one null before calling the
        /// Equals override, so == never dereferences a null operand.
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
        /// Search recursively.
        /// </summary>
        public static TermNode FindTermNodeById(List<TermNode> items, string currentItemId)
        {
            // A null or empty id never matches, so the search is skipped.
            if (string.IsNullOrEmpty(currentItemId))
            {
                return null;
            }

            // Searches depth-first in pre-order: a node is checked before its children, and the
            // first match in that order wins.
            foreach (var term in items)
            {
                if (term.Id == currentItemId)
                {
                    return term;
                }
                if (term.Children != null)
                {
                    var node = FindTermNodeById(term.Children, currentItemId);
                    if (node != null)
                    {
                        return node;
                    }
                }
            }
            return null;
        }

        public static TermNode FindTermNodeByLabel(List<TermNode> items, string tag)
        {
            if (items == null)
            {
                return null;
            }
            foreach (var term in items)
            {
                // Matches by exact, case-sensitive label; a null tag matches the first node whose
                // label is null.
                if (tag == term.DefaultLabel)
                {
                    return term;
                }
                if (term.Children != null)
                {
                    var node = FindTermNodeByLabel(term.Children, tag);
                    if (node != null)
                    {
                        return node;
                    }
                }
            }
            return null;
        }

        public string ToTaxonomyString()
        {
            // A term is written as its label and id joined by a pipe, e.g. "Oak|1234".
            return string.Format("{0}|{1}", DefaultLabel, Id);
        }

        public static string ToTaxonomyString(IEnumerable<TermNode> terms)
        {
            if (terms == null)
                return string.Empty;

            var sb = new StringBuilder();

            foreach (var term in terms)
            {
                if (term == null)
                {
                    continue;
                }

                // The separator goes only between entries, so Oak (id 1) and Elm (id 2) give
                // "Oak|1;#Elm|2". Null terms are skipped without leaving an empty slot.
                if (sb.Length > 0)
                {
                    sb.Append(";#");
                }
                sb.Append(term.ToTaxonomyString());
            }

            return sb.ToString();
        }

        public static string ToDisplayString(IEnumerable<TermNode> terms)
        {
            if (terms == null)
                return string.Empty;

            var sb = new StringBuilder();

            foreach (var term in terms)
            {
                if (term == null)
                {
                    continue;
                }

                // Every label, including the last, is followed by "; ", so Oak and Elm give "Oak;
                // Elm; ".
                sb.AppendFormat("{0}; ", term.DefaultLabel);
            }

            return sb.ToString();
        }

        public static TermNode Parse(string text)
        {
            // Returns the first parsed term, or null when the text holds none.
            var res = ParseAll(text);
            return res.Length > 0 ? res[0] : null;
        }

        public static TermNode[] ParseAll(string text)
        {
            var list = new List<TermNode>();
            if (!string.IsNullOrEmpty(text))
            {
                // Splits on ";#" and cuts each entry at its first pipe, so a label cannot contain
                // a pipe but an id can. Entries with no pipe are dropped, e.g. "Oak|1;#bad;#Elm|2"
                // yields two nodes. Null or empty text gives an empty array.
                foreach (var item in text.Split(new[] { ";#" }, StringSplitOptions.None))
                {
                    var index = item.IndexOf('|');
                    if (index != -1)
                    {
                        TermNode t = new TermNode { DefaultLabel = item.Substring(0, index), Id = item.Substring(index + 1) };
                        list.Add(t);
                    }
                }
            }
            return list.ToArray();
        }
    }
    #endregion
}
