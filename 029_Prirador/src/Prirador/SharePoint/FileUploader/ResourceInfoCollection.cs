using System;
using System.Collections.Generic;
using System.Text;

namespace Prirador.SharePoint.FileUploader
{
    /// <summary>
    /// SharePoint Lookup/Link/LookupMulty field value
    /// </summary>
    public class ResourceInfoCollection : System.Collections.ObjectModel.ObservableCollection<ResourceInfo>
    {
        /// <summary>
        /// Parses the specified text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>ResourceInfoCollection.</returns>
        public static ResourceInfoCollection Parse(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            ResourceInfoCollection result = new ResourceInfoCollection();
            ResourceInfo item;
            // Parses a chain like "1;#A;#2;#B" one pair at a time, stopping at the first pair that
            // does not parse.
            while (ResourceInfo.TryParse(text, out item))
            {
                result.Add(item);
                // Skips the pair just read plus the following ";#": for "1;#A;#2;#B" the pair
                // "1;#A" is 4 chars, so startIndex 6 leaves "2;#B". This relies on the
                // re-formatted ID matching the original text; a form like "01" would shift the
                // cut.
                int startIndex = item.SharePointValue.Length + 2;
                if (startIndex < text.Length)
                {
                    text = text.Substring(startIndex);
                }
                else
                {
                    // Once the end is reached, empty text makes the next TryParse fail and ends
                    // the loop.
                    text = string.Empty;
                }
            }

            return result;
        }

        /// <summary>
        /// Sorts this instance.
        /// </summary>
        public void Sort()
        {
            this.Sort(Comparer<ResourceInfo>.Default);
        }

        /// <summary>
        /// Sorts the specified comparer.
        /// </summary>
        /// <param name="comparer">The comparer.</param>
        public void Sort(IComparer<ResourceInfo> comparer)
        {
            // Insertion sort done in place so the ObservableCollection raises replace
            // notifications rather than being rebuilt. Items shift when Compare returns
            // any positive value.
            for (int i = 1; i < this.Count; ++i)
            {
                ResourceInfo value = this[i];
                int j = i;
                for (; j > 0 && comparer.Compare(this[j - 1], value) > 0; --j)
                {
                    this[j] = this[j - 1];
                }

                this[j] = value;
            }
        }

        /// <summary>
        /// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <returns>A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.</returns>
        public override string ToString()
        {
            // Produces the same chained ";#" form that Parse reads back.
            StringBuilder sb = new StringBuilder();
            bool isFirstIteration = true;
            foreach (ResourceInfo p in this)
            {
                if (!isFirstIteration)
                {
                    sb.Append(";#");
                }

                sb.Append(p.SharePointValue);
                isFirstIteration = false;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>A new cloned ResourceInfoCollection</returns>
        public ResourceInfoCollection Clone()
        {
            ResourceInfoCollection result = new ResourceInfoCollection();
            foreach (ResourceInfo cur in this)
            {
                result.Add(cur.Clone());
            }

            return result;
        }

        /// <summary>
        /// Removes the duplicated.
        /// </summary>
        /// <param name="items">The items.</param>
        public static void RemoveDuplicated(ResourceInfoCollection items)
        {
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            Dictionary<string, object> names = new Dictionary<string, object>();
            // Walks backwards so RemoveAt does not shift the indexes still to be visited; the last
            // item with a given Name is kept and earlier ones are dropped. Duplicates are judged
            // by Name, not ID, and a null Name throws.
            for (int i = items.Count - 1; i >= 0; --i)
            {
                ResourceInfo cur = items[i];
                if (names.ContainsKey(cur.Name))
                {
                    items.RemoveAt(i);
                }
                else
                {
                    names.Add(cur.Name, null);
                }
            }
        }
    }
}
