/*
 * Dictionary mapping list type names to an allowed flag. Keys are ListType enum names. Init resets
 * the dictionary to five allowed types, Set adds or overwrites an entry, and Get treats any
 * unlisted type as allowed.
 */
using System.Collections.Generic;

namespace Prirador.SharePoint.FileDownloader.Configuration
{
    public class AllowedListTypes : Dictionary<string,bool>
    {
        public void Init()
        {
            this.Clear();
            foreach (var value in new[] { ListType.None, ListType.Generic, ListType.Library, ListType.Tasks, ListType.Calendar })
            {
                this.Set(value, true);
            }
        }
        public void Set(ListType listType, bool v)
        {
   
            // The key is the enum's name, so string keys passed to the other Set overload must
            // match that name exactly.
            var key = listType.ToString();
            this.Set(key, v);
        }

        /// <summary>
        /// Adds or overwrites, so setting the same key twice keeps only the last value.
        /// </summary>
        public void Set(string key, bool v)
        {
            if (!this.ContainsKey(key))
            {
                this.Add(key, v);
            }
            else
            {
                this[key] = v;
            }
        }
        public bool Get(ListType listType)
        {
            var key = listType.ToString();
            if (this.ContainsKey(key))
            {
                return this[key];
               
            }
            // A type with no entry counts as allowed, so an empty dictionary allows every type.
            return true;
        }
    }
}
