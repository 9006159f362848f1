/*
 * Keeps a map from string keys to objects for the current thread. The instance field is
 * thread-static, so each thread lazily gets its own store, created and emptied on first access,
 * unless one is assigned through the setter. Set adds or replaces an entry, and Get reads it back.
 */
using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.MiniCalendar
{
    internal class ItemStore
    {
        [ThreadStatic]
        private static ItemStore instance;

        public static ItemStore Instance
        {
            get
            {
                lock (typeof(ItemStore))
                {
                    if (instance == null)
                    {
                        instance = new ItemStore();
                        instance.Reset();
                    }
                    return instance;
                }
            }
            set
            {
                instance = value;
            }
        }

        private Dictionary<string, StoreEntry> entries = new Dictionary<string, StoreEntry>();

        protected Dictionary<string, StoreEntry> Entries
        {
            get { return entries; }
            set { entries = value; }
        }

        public void Reset()
        {
            Entries.Clear();
        }

        /// <summary>
        /// Adds a new entry or overwrites an existing one, so a repeated key keeps only its last
        /// value. A null key throws from the dictionary.
        /// </summary>
        public void Set(string key, object value)
        {
            if (Entries.ContainsKey(key))
            {
                Entries[key] = new StoreEntry(key, value);
                return;
            }
            Entries.Add(key, new StoreEntry(key, value));
        }

        /// <summary>
        /// Returns null for an unknown key, so callers cannot tell a stored null from a missing
        /// key.
        /// </summary>
        public object Get(string key)
        {
            if (!Entries.ContainsKey(key))
                return null;
            return Entries[key].Value;
        }

        protected class StoreEntry
        {
            private object value;
            private string key = string.Empty;

            public StoreEntry(string key, object value)
            {
                this.key = key;
                this.value = value;
            }

            public string Key
            {
                get { return key; }
                set { key = value; }
            }

            public object Value
            {
                get { return this.value; }
                set { this.value = value; }
            }
        }
    }
}
