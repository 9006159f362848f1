/*
 * Models one term suggestion from the taxonomy service and gives it a sort and equality order.
 * Ordering compares a sort label first and then the first path with its brackets trimmed, both
 * ordinal and case-insensitive. The sort label is worked out once from Starts and Completions,
 * falling back to DefaultLabel, and then cached. CompareTo, Equals and the comparison operators
 * all go through CompareLabels with the same two keys, so they agree with each other. IsChecked
 * raises PropertyChanged so bound views can track a tri-state check mark.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Globalization;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    public class SuggestionReturnObject: IComparable, INotifyPropertyChanged
    {
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Fields
        private string sortLabel;

        private string defaultLabel;

        /// <summary>
        /// Starts and Completions default to empty lists, so SortLabel falls back to DefaultLabel
        /// unless both lists are filled with the same count.
        /// </summary>
        private List<string> completions = new List<string>();

        private string description = string.Empty;

        private List<string> starts = new List<string>();

        private string synonyms = string.Empty;

        private string id;

        private bool isKeyword;

        private bool isSynonym;

        /// <summary>
        /// Paths and Children default to null; GetPath and DisplayLabel check for a null or empty
        /// Paths list.
        /// </summary>
        private List<string> paths;

        private List<SuggestionReturnObject> children;

        /// <summary>
        /// Tri-state value: null, false or true.
        /// </summary>
        private Nullable<bool> isChecked; 
        #endregion

        #region Properties
        
        public List<SuggestionReturnObject> Children
        {
            get
            {
                return this.children;
            }
            set
            {
                this.children = value;
            }
        }

        /// <summary>
        /// Changing this value raises PropertyChanged("IsChecked"); setting the same value again
        /// raises nothing.
        /// </summary>
        public Nullable<bool> IsChecked 
        { 
            get
            {
               return this.isChecked;
            }
            set 
            {
                Nullable<bool> flag = value;
                Nullable<bool> flag2 = this.isChecked;
                // GetValueOrDefault maps null to false, so the HasValue test is what tells null
                // from false. For example, going from null to false gives false == false but
                // HasValue false != true, so the change is stored and announced.
                if ((flag.GetValueOrDefault() != flag2.GetValueOrDefault()) || (flag.HasValue != flag2.HasValue))
                {
                    this.isChecked = value;
                    this.OnPropertyChanged("IsChecked");
                }
            } 
        }
        #endregion

        /// <summary>
        /// Orders by label and uses the path only as a tie-breaker. OrdinalIgnoreCase makes "Apple"
        /// and "apple" equal labels, so the paths decide between them.
        /// </summary>
        private static int CompareLabels(string label1, string path1, string label2, string path2, CultureInfo culture)
        {
            int num = string.Compare(label1, label2, culture, CompareOptions.OrdinalIgnoreCase);
            if (num == 0)
            {
                num = string.Compare(path1, path2, culture, CompareOptions.OrdinalIgnoreCase);
            }
            return num;
        }

        #region Interface implementation
        /// <summary>
        /// Any object that is not a SuggestionReturnObject, null included, returns -1, so this
        /// instance sorts before it.
        /// </summary>
        public int CompareTo(object obj)
        {
            SuggestionReturnObject suggestion = obj as SuggestionReturnObject;
            if (suggestion != null)
            {
                string str = this.GetPath();
                string str2 = suggestion.GetPath();
                return CompareLabels(this.SortLabel, str, suggestion.SortLabel, str2, Thread.CurrentThread.CurrentUICulture);
            }
            return -1;
        }
        #endregion

        /// <summary>
        /// Two suggestions are equal when their sort labels and trimmed first paths match, ignoring
        /// case. They can be distinct instances.
        /// </summary>
        public override bool Equals(object obj)
        {
            SuggestionReturnObject suggestion = obj as SuggestionReturnObject;
            if (suggestion != null)
            {
                string str = this.GetPath();
                string str2 = suggestion.GetPath();
                return (CompareLabels(this.SortLabel, str, suggestion.SortLabel, str2, Thread.CurrentThread.CurrentUICulture) == 0);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Only the first path counts, and leading and trailing square brackets are trimmed:
        /// "[A:B]" becomes "A:B". A null or empty Paths list gives an empty string.
        /// </summary>
        internal string GetPath()
        {
            if ((this.Paths != null) && (this.Paths.Count > 0))
            {
                string str = this.Paths[0];
                return str.Trim(new char[] { '[', ']' });
            }
            return string.Empty;
        }

        public static bool operator ==(SuggestionReturnObject obj1, SuggestionReturnObject obj2)
        {
            return object.Equals(obj1, obj2);
        }

        /// <summary>
        /// The null checks go through the overloaded ==, which defers to object.Equals. A null left
        /// side is never greater, and a non-null left side is always greater than null.
        /// </summary>
        public static bool operator >(SuggestionReturnObject obj1, SuggestionReturnObject obj2)
        {
            if (obj1 == null)
            {
                return (obj1 != null);
            }
            if (obj2 != null)
            {
                string str = obj1.GetPath();
                string str2 = obj2.GetPath();
                return (CompareLabels(obj1.SortLabel, str, obj2.SortLabel, str2, Thread.CurrentThread.CurrentUICulture) > 0);
            }
            return true;
        }

        public static bool operator !=(SuggestionReturnObject obj1, SuggestionReturnObject obj2)
        {
            return !object.Equals(obj1, obj2);
        }

        /// <summary>
        /// A null left side is less than any non-null right side and not less than null. A non-null
        /// left side is never less than null.
        /// </summary>
        public static bool operator <(SuggestionReturnObject obj1, SuggestionReturnObject obj2)
        {
            if (obj1 == null)
            {
                return (obj2 != null);
            }
            if (obj2 != null)
            {
                string str = obj1.GetPath();
                string str2 = obj2.GetPath();
                return (CompareLabels(obj1.SortLabel, str, obj2.SortLabel, str2, Thread.CurrentThread.CurrentUICulture) < 0);
            }
            return false;
        }

        /// <summary>
        /// Computed on first read and cached in sortLabel, so later changes to DefaultLabel, Starts
        /// or Completions do not change it. If DefaultLabel is null and the lists don't qualify,
        /// nothing is cached and it is recomputed on each read.
        /// </summary>
        private string SortLabel
        {
            get
            {
                if (this.sortLabel == null)
                {
                    this.sortLabel = this.DefaultLabel;
                    // The lists are paired by index, so they must have the same nonzero count.
                    // Otherwise the label stays DefaultLabel.
                    if (((this.Starts != null) && (this.Completions != null)) && ((this.Starts.Count == this.Completions.Count) && (this.Starts.Count > 0)))
                    {
                        List<string> values = new List<string>(this.Starts.Count);
                        for (int i = 0; i < this.Starts.Count; i++)
                        {
                            values.Add(this.Starts[i] + this.Completions[i]);
                        }
                        // The sort label is the smallest joined string: Starts ["ba","ap"] with
                        // Completions ["nana","ple"] gives ["banana","apple"], which sorts to
                        // "apple".
                        values.Sort();
                        this.sortLabel = values[0];
                    }
                }
                return this.sortLabel;
            }
        }

        public List<string> Completions
        {
            get
            {
                return this.completions;
            }
            set
            {
                this.completions = value;
            }
        }

        public string DefaultLabel
        {
            get
            {
                return this.defaultLabel;
            }
            set
            {
                this.defaultLabel = value;
            }
        }

        public string Description
        {
            get
            {
                return this.description;
            }
            set
            {
                this.description = value;
            }
        }

        public string Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        public bool IsKeyword
        {
            get
            {
                return this.isKeyword;
            }
            set
            {
                this.isKeyword = value;
            }
        }

        public bool IsSynonym
        {
            get
            {
                return this.isSynonym;
            }
            set
            {
                this.isSynonym = value;
            }
        }

        public List<string> Paths
        {
            get
            {
                return this.paths;
            }
            set
            {
                this.paths = value;
            }
        }

        public List<string> Starts
        {
            get
            {
                return this.starts;
            }
            set
            {
                this.starts = value;
            }
        }

        public string Synonyms
        {
            get
            {
                return this.synonyms;
            }
            set
            {
                this.synonyms = value;
            }
        }

        public override string ToString()
        {
            return this.DefaultLabel;
        }

        /// <summary>
        /// Unlike GetPath, this appends the raw first path with its brackets and separates it with
        /// a space. With no paths it is just DefaultLabel.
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

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
