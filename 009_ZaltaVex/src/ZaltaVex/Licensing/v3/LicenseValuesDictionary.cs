/*
 * Stores license name/value strings in a case-insensitive string dictionary that can be locked,
 * raises notifications on each edit, and converts its contents to and from XML. Edits through the
 * indexer, Add, Remove and Clear check the read-only flag and then fire Added or Removed. Each of
 * those continues to Changed and then to the IChange.Changed item event, so one edit reaches all
 * three listener lists in that order. Binary serialization stores only the XML text. PushState and
 * PopState save and restore entry snapshots without raising events.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Text;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
    internal sealed class LicenseValuesDictionary : StringDictionary, IEnumerable, ICollection, IChange, ISerializable, IDictionary
    {
        /// <summary>
        /// Set by IChange.Use; once true, the public edit methods throw, and nothing in this class
        /// sets it back to false.
        /// </summary>
        bool _isReadOnly;
        /// <summary>
        /// Stack of DictionaryEntry arrays, one per PushState call, created on the first push.
        /// </summary>
        Stack _snapshot;

        #region Added changed event

        /// <summary>
        /// Handlers are NonSerialized, so a deserialized instance starts with no subscribers.
        /// </summary>
        [NonSerialized]
        FeatureEventHandler _added;
        /// <summary>
        /// Subscription locks on the instance so concurrent adds and removes of handlers do not
        /// lose updates.
        /// </summary>
        public event FeatureEventHandler Added { add { lock (this) _added += value; } remove { lock (this) _added -= value; } }
        void OnAdded(CollectionChangeArgs e)
        {
            // A null element stops the chain before any listener is called, including Changed and
            // the item event.
            if (e.Element == null)
                return;
            if (_added != null)
                _added(this, e);
            // Added notifications cascade into Changed, so Changed listeners see additions as
            // well.
            OnChanged(e);
        }

        #endregion // Added event

        #region Removed changed event

        [NonSerialized]
        FeatureEventHandler _removed;
        public event FeatureEventHandler Removed { add { lock (this) _removed += value; } remove { lock (this) _removed -= value; } }
        void OnRemoved(CollectionChangeArgs e)
        {
            if (e.Element == null)
                return;
            if (_removed != null)
                _removed(this, e);
            // Removals cascade into Changed in the same way.
            OnChanged(e);
        }

        #endregion // Removed event

        #region Changed changed event

        [NonSerialized]
        FeatureEventHandler _changed;
        public event FeatureEventHandler Changed { add { lock (this) _changed += value; } remove { lock (this) _changed -= value; } }

        void OnChanged(CollectionChangeArgs e)
        {
            if (e.Element == null)
                return;
            if (_changed != null)
                _changed(this, e);
            // The IChange item event is raised last, after the typed Changed listeners.
            OnItemChanged(e);
        }

        [NonSerialized]
        ItemEventHandler _itemChanged;
        /// <summary>
        /// Explicit interface event, reachable only through an IChange reference, with a handler
        /// list separate from the public Changed event.
        /// </summary>
        event ItemEventHandler IChange.Changed { add { lock (this) _itemChanged += value; } remove { lock (this) _itemChanged -= value; } }

        void OnItemChanged(CollectionChangeArgs e)
        {
            if (e.Element == null)
                return;
            if (_itemChanged != null)
                _itemChanged(this, new CollectionChangeEventArgs(null, this, e.Element, e.Action));
        }

        #endregion // Changed event

        public LicenseValuesDictionary()
        {
        }

        public override string this[string key]
        {
            get
            {
                return base[key];
            }
            set
            {
                if (_isReadOnly)
                    Throw_ReadOnly();
                // True when the key already exists, which makes the assignment an overwrite; it
                // must be read before base[key] changes the contents.
                bool added = this.ContainsKey(key);
                base[key] = value;

                CollectionChangeArgs args = new CollectionChangeArgs(CollectionChangeAction.Add, new DictionaryEntry(key, value));

                // A new key raises Added with action Add, while an existing key is reported as
                // Refresh through Changed only. Example: setting "a" twice raises Added, then
                // Changed with Refresh.
                if (!added)
                    OnAdded(args);
                else
                {
                    args.Action = CollectionChangeAction.Refresh;
                    OnChanged(args);
                }
            }
        }

        void Throw_ReadOnly()
        {
            // Rechecks the flag, so the call throws only when the dictionary is locked.
            if (this._isReadOnly)
                throw new SecureLicenseException("E_LicenseReadOnly");
        }

        public override void Add(string key, string value)
        {
            if (_isReadOnly)
                Throw_ReadOnly();
            base.Add(key, value);
            // The notification chain starts only when an Added handler is subscribed; base.Add has
            // already thrown if the key exists.
            if (_added != null)
                OnAdded(new CollectionChangeArgs(CollectionChangeAction.Add, new DictionaryEntry(key, value)));
        }

        public override void Clear()
        {
            if (_isReadOnly)
                this.Throw_ReadOnly();

            // An empty dictionary returns early without raising events.
            if (Count == 0)
                return;

            // Entries are copied before base.Clear so each Removed event can still carry the old
            // key and value; StringDictionary lowercases keys, so the reported keys are the
            // lowercased forms.
            ArrayList keys = new ArrayList();
            foreach (DictionaryEntry entry in this)
                keys.Add(entry);

            base.Clear();

            // Raises one Removed event per former entry, followed by Changed and the item event,
            // in the order of the copy.
            if ((_removed != null) | (_changed != null))
            {
                for (int i = 0; i < keys.Count; i++)
                {
                    CollectionChangeArgs args = new CollectionChangeArgs(CollectionChangeAction.Remove, keys[i]);

                    OnRemoved(args);
                }
            }
        }

        /// <summary>
        /// Empties the store with no read-only check and no notifications, unlike Clear.
        /// </summary>
        internal void ClearEntries()
        {
            base.Clear();
        }

        public override void Remove(string key)
        {
            if (_isReadOnly)
                Throw_ReadOnly();
            // Captures the value before removal so the Removed event can report it; an absent key
            // yields null.
            string s = this[key];
            base.Remove(key);

            if ((_removed != null) | (_changed != null))
                OnRemoved(new CollectionChangeArgs(CollectionChangeAction.Remove, new DictionaryEntry(key, s)));
        }

        public void RemoveByPrefix(string prefix)
        {
            Guard.ThrowIfNull(prefix, "prefix");

            ArrayList list = new ArrayList();
            // need to remove some, have to make a separate array list
            foreach (string key in this.Keys)
            {
                int keyLen = key.Length;
                int prefLen = prefix.Length;
                // Keys shorter than the prefix cannot match, so they are skipped before comparing.
                if (keyLen < prefLen)
                    continue;
                // Case-insensitive comparison of the first prefix.Length characters; for example,
                // prefix "Feat" matches key "feature.x".
                if (String.Compare(prefix, 0, key, 0, prefix.Length, true) == 0)
                    list.Add(key);
            }
            // Removal goes through Remove, so each match checks the read-only flag and raises its
            // own Removed event.
            foreach (string key in list)
                this.Remove(key);
        }

        void IChange.Use()
        {
            // Locks the dictionary; afterwards any edit through the indexer, Add, Clear or Remove
            // throws.
            this._isReadOnly = true;
        }

        #region Serialization

        public void WriteXml(XmlWriter writer, string name)
        {
            Guard.ThrowIfNull(writer, "writer");
            // An empty dictionary writes nothing, not even the wrapper element.
            if (this.Count == 0)
                return;
            // A null name falls back to "Values".
            if (name == null)
                name = "Values";
            writer.WriteStartElement(name);

            // To sort the string
            String[] sortedKeys = new String[this.Keys.Count];

            this.Keys.CopyTo(sortedKeys, 0);
            // Sorting gives an element order independent of hash table order, so equal contents
            // produce the same XML.
            Array.Sort(sortedKeys);

            foreach (String key in sortedKeys)
            {
                writer.WriteStartElement("Value");
                writer.WriteAttributeString("name", key);
                // Values are written as CDATA text content rather than as an attribute; ReadXml
                // accepts both forms.
                writer.WriteCData(this[key]);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }


        public void ReadXml(XmlReader reader)
        {
            Guard.ThrowIfNull(reader, "reader");
            int count = this.Count;
            // The loop body runs at most once: it clears existing entries when there are any,
            // raising Removed events or throwing if read-only, then breaks.
            for (int i = 0; i < count;)
            {
                this.Clear();
                break;
            }

            reader.MoveToContent();
            // Remembers the wrapper element's name so the loop can stop at its end tag.
            string elementName = reader.Name;
            reader.Read();

            while (!reader.EOF)
            {
                if (reader.IsStartElement())
                {
                    string valueName = reader.GetAttribute("name");
                    // A value attribute takes precedence; otherwise the value is taken from the
                    // element's text content.
                    string valueValue = reader.GetAttribute("value");
                    if (valueName != null && valueName.Length > 0)
                    {
                        if (valueValue == null)
                        {
                            // Steps into the element, reads its text and moves past the end tag;
                            // empty text skips the entry without calling Skip.
                            reader.Read();
                            valueValue = reader.ReadString();
                            reader.Read();

                            if (valueValue == null || valueValue.Length == 0)
                                continue;
                        }
                        // Add throws on a duplicate name because the base dictionary rejects an
                        // existing key.
                        this.Add(valueName, valueValue);
                    }
                    reader.Skip();
                }
                else if (reader.Name == elementName)
                {
                    // Reaching the wrapper's end tag consumes it and ends reading, leaving the
                    // reader just after this block.
                    reader.Read();
                    return;
                }
                else
                {
                    reader.Read();
                }
            }
        }

        public string ToXmlString()
        {
            using (MemoryStream ms = new MemoryStream(512))
            {
                // Create a UTF-8 encoding without a preamble
                UTF8Encoding utf8wo = new UTF8Encoding(false);

                // Set up the Writer    
                XmlTextWriter w = new XmlTextWriter(ms, utf8wo);
                w.WriteStartDocument();
                // Output is indented by one tab per level.
                w.Formatting = Formatting.Indented;
                w.Indentation = 1;
                w.IndentChar = (char)9;
                this.WriteXml(w, "Values");
                // Closing the writer flushes its buffer into the stream before the bytes are read
                // out.
                w.Close();
                ms.Flush();

                // The bytes were written without a UTF-8 preamble, so the decoded string has no
                // leading byte-order mark character.
                return System.Text.Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public void FromXmlString(string data)
        {
            using (StringReader reader = new StringReader(data))
            {
                XmlTextReader valuesReader = new XmlTextReader(reader);
                // With no resolver, external entities or DTDs referenced by the text are not
                // fetched.
                valuesReader.XmlResolver = null;
                this.ReadXml(valuesReader);
                valuesReader.Close();
            }
        }

        #region Snapshot
        internal void PushState()
        {
            if (_snapshot == null)
                _snapshot = new Stack();

            DictionaryEntry[] entries = new DictionaryEntry[this.Count];

            this.CopyTo(entries, 0);
            // Each push stores a separate array of the current entries, so later edits do not
            // change the saved state.
            _snapshot.Push(entries);
        }

        internal void PopState()
        {
            // Popping without an earlier push throws; popping an empty stack also throws, from
            // Stack.Pop.
            if (_snapshot == null)
                throw new InvalidOperationException();
            DictionaryEntry[] entries = _snapshot.Pop() as DictionaryEntry[];
            if (entries == null)
                throw new InvalidOperationException();
            // Restores through the base class, so no events fire and the read-only flag is not
            // checked.
            base.Clear();
            foreach (DictionaryEntry entry in entries)
            {
                base.Add(entry.Key as string, entry.Value as string);
            }
        }
        #endregion

        #endregion // Serialization

        #region Implicit IDictionary implementation
        void IDictionary.Add(object key, object value)
        {
            // Non-string keys or values become null through the as casts.
            this.Add(key as string, value as string);
        }

        void IDictionary.Clear()
        {
            this.Clear();
        }

        /// <summary>
        /// The error-level Obsolete attribute makes any compiled call fail; if it is reached
        /// anyway, it only throws.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Declared only for serialization compatability, do not use.", true)]
        public void SerializationStub(string name)
        {
            throw new NotSupportedException();
        }
        bool IDictionary.Contains(object key)
        {
            return this.ContainsKey(key as string);
        }

        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            // The as cast yields null if the base enumerator is not an IDictionaryEnumerator.
            return base.GetEnumerator() as IDictionaryEnumerator;
        }

        bool IDictionary.IsFixedSize
        {
            get { return false; }
        }

        bool IDictionary.IsReadOnly
        {
            get { return false; }
        }

        ICollection IDictionary.Keys
        {
            get { return this.Keys; }
        }

        void IDictionary.Remove(object key)
        {
            this.Remove(key as string);
        }

        ICollection IDictionary.Values
        {
            get { return this.Values; }
        }

        object IDictionary.this[object key]
        {
            get
            {
                return this[key as string];
            }
            set
            {
                this[key as string] = value as string;
            }
        }
        #endregion // Implicit IDictionary implementation

        private LicenseValuesDictionary(SerializationInfo info, StreamingContext context)
            : base()
        {
             // Rebuilds the entries from the XML text that GetObjectData stored under
             // "Collection".
             FromXmlString(info.GetString("Collection"));
         }

         /// <summary>
         /// LinkDemand requires the immediate caller to hold the serialization formatter
         /// permission.
         /// </summary>
         [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.SerializationFormatter)]
         void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
         {
            // Only the XML form is stored, so handlers, the read-only flag and snapshots are not
            // part of the serialized state.
            info.AddValue("Collection", ToXmlString());
        }
    }
}
