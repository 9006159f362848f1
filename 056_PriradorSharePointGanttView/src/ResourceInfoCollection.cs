/*
 * Keeps an observable, ordered list of ResourceInfo entries and converts it to and from SharePoint
 * multi-value text, where each entry is ID;#Name and entries are joined by ;#. Parse takes entries
 * off the front of the text one at a time. ToSharePointValue writes the same layout back, and
 * ToString joins only the names for display. Clone makes copies of the entries, while
 * RemoveDuplicated and Sort change the list in place and raise its change notifications.
 */
namespace Prirador.SharePoint.GanttView
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Text;

    public class ResourceInfoCollection : ObservableCollection<ResourceInfo>
    {
        #region Parse Methods

        /// <summary>
        /// Empty text yields an empty collection, because TryParse needs at least two parts.
        /// </summary>
        public static ResourceInfoCollection Parse(string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");

            var result = new ResourceInfoCollection();
            ResourceInfo resource;
            while (ResourceInfo.TryParse(text, out resource))
            {
                result.Add(resource);

                // +2 for the string separator (";#")
                int start_index = resource.SharePointValue.Length + 2;
                if (start_index < text.Length)
                {
                    text = text.Substring(start_index);
                }
                else
                {
                    // The empty text makes the next TryParse return false, which ends the loop.
                    text = string.Empty;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            bool first = true;
            foreach (var item in this)
            {
                if (!first)
                {
                    result.Append(", ");
                }
                result.Append(item.Name);
                first = false;
            }
            return result.ToString();
        }

        /// <summary>
        /// Converts to sharepoint value.
        /// </summary>
        /// <returns></returns>
        public string ToSharePointValue()
        {
            // Writes the same layout that Parse reads, so the two round-trip.
            StringBuilder result = new StringBuilder();
            bool first = true;
            foreach (var item in this)
            {
                if (!first)
                {
                    result.Append(";#");
                }
                result.Append(item.SharePointValue);
                first = false;
            }
            return result.ToString();
        }
        #endregion

        #region Clone Method

        public ResourceInfoCollection Clone()
        {
            var result = new ResourceInfoCollection();
            foreach (var item in this)
            {
                // Each entry is a memberwise copy, so its Tag object is shared with the original.
                result.Add(item.Clone());
            }
            return result;
        }
        #endregion

        #region RemoveDuplicated Method

        /// <summary>
        /// Removes the duplicated.
        /// </summary>
        /// <param name="items">The items.</param>
        /// <exception cref="System.ArgumentNullException">items</exception>
        public static void RemoveDuplicated(ResourceInfoCollection items)
        {
            if (items == null)
                throw new ArgumentNullException("items");
            Dictionary<string, object> used = new Dictionary<string, object>();
            // Walking backwards lets RemoveAt run without shifting indexes that are still to be
            // visited. This keeps the last entry for each Name and ignores ID.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                ResourceInfo item = items[i];
                if (used.ContainsKey(item.Name))
                {
                    items.RemoveAt(i);
                }
                else
                {
                    used.Add(item.Name, null);
                }
            }
        }
        #endregion

        #region Sort Methods

        public void Sort()
        {
            Sort(Comparer<ResourceInfo>.Default);
        }

        public void Sort(IComparer<ResourceInfo> comparer)
        {
            // Insertion sort: it is stable, because equal names are never shifted. Each indexer
            // assignment raises a Replace notification.
            for (int current = 1; current < Count; current++)
            {
                int loopIndex;
                ResourceInfo item = this[current];
                // An item is shifted when Compare returns any positive value. The default comparer
                // forwards to CompareTo.
                for (loopIndex = current; loopIndex > 0 && comparer.Compare(this[loopIndex - 1], item) > 0; loopIndex--)
                {
                    this[loopIndex] = this[loopIndex - 1];
                }
                this[loopIndex] = item;
            }
        }

        #endregion
    }
}
