namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    using System;

    /// <summary>
    /// Stores OMS element type informations.
    /// </summary>
    public class OmsElementTypeInfo
    {
        private string mTagName;
        private string mNamespaceUri;
        private Type mElementType;

        /// <summary>
        /// Initializes a new instance of <see cref="OmsElementTypeInfo"/> class.
        /// </summary>
        /// <param name="TagName">The XML element tag name.</param>
        /// <param name="NameSpace">The XML element namespace.</param>
        /// <param name="Type">The DOM element type.</param>
        public OmsElementTypeInfo(string TagName, string NameSpace, Type Type)
        {
            mTagName = TagName;
            mNamespaceUri = NameSpace;
            mElementType = Type;
        }
        /// <summary>
        /// Gets or sets element tag name.
        /// </summary>
        public string TagName
        {
            get { return mTagName; }
            set { mTagName = value; }
        }
        /// <summary>
        /// Gets or sets element namespace URI.
        /// </summary>
        public string NamespaceUri
        {
            get { return mNamespaceUri; }
            set { mNamespaceUri = value; }
        }
        /// <summary>
        /// Gets or sets element type.
        /// </summary>
        public Type ElementType
        {
            get { return mElementType; }
            set { mElementType = value; }
        }
        /// <summary>
        /// Creates instance of the <see cref="OmsElement"/> object.
        /// </summary>
        /// <param name="doc">The owner of the element.</param>
        /// <returns>The instance of the <see cref="OmsElement"/> object.</returns>
        public OmsElement CreateInstance(OmsDocument doc)
        {
            // This throws if ElementType has no public constructor that takes an OmsDocument, or
            // if the type does not derive from OmsElement.
            OmsElement element = (OmsElement)Activator.CreateInstance(this.ElementType, new object[] { doc });
            return element;
        }
        /// <summary>
        /// Generate a string to identify the element type.
        /// </summary>
        /// <param name="TagName">The tag of the element.</param>
        /// <param name="NamespaceUri">The namespace URI of the element.</param>
        /// <returns>An identify string formated in ("NamespaceUri:TagName").</returns>
        public static string GetKey(string TagName, string NamespaceUri)  { return string.Format("{0}:{1}", NamespaceUri, TagName); }

        /// <summary>
        /// Return value of <see cref="Prirador.SharePoint.AlertSendJob.Net.Oms.OmsElementTypeInfo.GetKey(string,string)"/> of current instance.
        /// </summary>
        /// <returns>The key identifying the element type.</returns>
        public override string ToString() { return GetKey(TagName, NamespaceUri); }
    }
    /// <summary>
    /// Represents a collection of <see cref="OmsElementTypeInfo"/> objects.
    /// </summary>
    public class OmsElementTypeInfoCollection : System.Collections.Specialized.NameObjectCollectionBase
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the OmsElementTypeInfoCollection class that is empty, has the default initial capacity, and uses the case-insensitive hash code provider and the case-insensitive comparer.
        /// </summary>
        public OmsElementTypeInfoCollection() : base() { } // OmsElementTypeInfoCollection()
        /// <summary>
        /// Initializes a new instance of the OmsElementTypeInfoCollection class that contains the entries of the specified collection.
        /// </summary>
        public OmsElementTypeInfoCollection(OmsElementTypeInfoCollection c) : base() { Add(c); } // OmsElementTypeInfoCollection()
        /// <summary>
        /// Initializes a new instance of the OmsElementTypeInfoCollection class that is empty, has the specified initial capacity, and uses the case-insensitive hash code provider and the case-insensitive comparer.
        /// </summary>
        /// <param name="capacity">The approximate number of entries that the OmsElementTypeInfoCollection can initially contain.</param>
        public OmsElementTypeInfoCollection(int capacity) : base(capacity) { } // OmsElementTypeInfoCollection()
        /// <summary>
        /// Initializes a new instance of the OmsElementTypeInfoCollection class that contains the entries of the specified collection.
        /// </summary>
        public OmsElementTypeInfoCollection(int capacity, OmsElementTypeInfoCollection c) : base() { Add(c); } // OmsElementTypeInfoCollection()

        /// <summary>
        /// Initializes a new instance of the OmsElementTypeInfoCollection class that is serializable and uses the specified System.Runtime.Serialization.SerializationInfo and System.Runtime.Serialization.StreamingContext objects.
        /// </summary>
        /// <param name="info">A System.Runtime.Serialization.SerializationInfo object that contains the information required to serialize the new System.Collections.Specialized.NameObjectCollectionBase instance.</param>
        /// <param name="context">A System.Runtime.Serialization.StreamingContext object that contains the source and destination of the serialized stream associated with the new System.Collections.Specialized.NameObjectCollectionBase instance.</param>
        protected OmsElementTypeInfoCollection(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { } // OmsElementTypeInfoCollection()
        #endregion

        /// <summary>
        /// Adds the entries in a different <see cref="OmsElementTypeInfoCollection"/> collection to the current collection.
        /// </summary>
        /// <param name="c">The collection whose entries are added.</param>
        public void Add(OmsElementTypeInfoCollection c)
        {
            // Both key and value are copied at each index so that the order and any duplicate keys
            // carry over unchanged.
            int count = c.Count;

            for (int i = 0; i < count; i++)
            {
                string key = c.GetKey(i);
                OmsElementTypeInfo value = c.GetValue(i);

                Add(key, value);
            }
        } // Add()

        #region Methods
        /// <summary>
        ///     Adds an entry with the specified name and value to the collection.
        /// </summary>
        ///
        /// <param name="name">
        ///     The <see cref="String">String</see> key of the entry to add. The key can be null.</param>
        ///
        /// <param name="value">
        ///     The <see cref="OmsElementTypeInfo">OmsElementTypeInfo</see> instance to add. The value can be null.</param>
        ///
        /// <exception cref="System.NotSupportedException">
        ///     The collection is read-only.</exception>
        ///
        /// <seealso cref="OmsElementTypeInfo" />
        /// <seealso cref="OmsElementTypeInfoCollection" />
        public virtual void Add(string name, OmsElementTypeInfo value)
        {
            if (IsReadOnly)
                throw new System.NotSupportedException("Collection Read Only");

            // Adds a new entry even when the name already exists.
            BaseAdd(name, value);
        } // Add()
        /// <summary>
        ///     Clears the entries in the collection.
        /// </summary>
        ///
        /// <exception cref="System.NotSupportedException">
        ///     The collection is read-only.</exception>
        ///
        /// <seealso cref="OmsElementTypeInfo" />
        /// <seealso cref="OmsElementTypeInfoCollection" />
        public void Clear()
        {
            if (IsReadOnly)
                throw new System.NotSupportedException("Collection Read Only");

            BaseClear();
        } // Clear()

        /// <summary>
        ///     Gets the value of the entry at the specified index in the collection.
        /// </summary>
        ///
        /// <param name="index">
        ///     The zero-based <see cref="Int32">Integer</see> index of the value to get.</param>
        ///
        /// <returns>
        ///     An <see cref="OmsElementTypeInfo">OmsElementTypeInfo</see> instance that contains the value of
        ///     the entry at the specified index.</returns>
        ///
        /// <seealso cref="OmsElementTypeInfo" />
        /// <seealso cref="OmsElementTypeInfoCollection" />
        public virtual OmsElementTypeInfo Get(int index)
        {
            return (OmsElementTypeInfo)BaseGet(index);
        } // Get()
        /// <summary>
        ///     Gets the value associated with the specified key from
        ///     the collection.
        /// </summary>
        ///
        /// <param name="name">
        ///     The <see cref="String">String</see> key of the entry to locate. The key can be null.</param>
        ///
        /// <returns>
        ///     An <see cref="OmsElementTypeInfo">OmsElementTypeInfo</see> instance that contains the value of
        ///     the specified key, if found; otherwise, null.</returns>
        ///
        /// <seealso cref="OmsElementTypeInfo" />
        /// <seealso cref="OmsElementTypeInfoCollection" />
        public virtual OmsElementTypeInfo Get(string name)
        {
            // When the name is not present this returns null. When duplicates exist it returns the
            // first matching entry.
            return (OmsElementTypeInfo)BaseGet(name);
        } // Get()
        /// <summary>
        ///     Gets the key of the entry at the specified index in the
        ///     collection.
        /// </summary>
        ///
        /// <param name="index">
        ///     The zero-based <see cref="Int32">Integer</see> index of the key to get.</param>
        ///
        /// <returns>
        ///     A <see cref="String">String</see> that contains the key of the entry at
        ///     the specified index.</returns>
        ///
        /// <seealso cref="OmsElementTypeInfo" />
        /// <seealso cref="OmsElementTypeInfoCollection" />
        public virtual string GetKey(int index)
        {
            return BaseGetKey(index);
        } // GetKey()
        /// <summary>
        ///     Gets the value of the entry at the specified index in
        ///     the collection.
        /// </summary>
        ///
        /// <param name="index">
        ///     The zero-based <see cref="Int32">Integer</see> index of the value to get.</param>
        ///
        /// <returns>
        ///     An <see cref="OmsElementTypeInfo">OmsElementTypeInfo</see> instance that contains the value of
        ///     the entry at the specified index.</returns>
        ///
        /// <seealso cref="OmsElementTypeInfo" />
        /// <seealso cref="OmsElementTypeInfoCollection" />
        public virtual OmsElementTypeInfo GetValue(int index)
        {
            return (OmsElementTypeInfo)BaseGet(index);
        } // GetValue()
        /// <summary>
        ///     Removes all entries with the specified name.
        /// </summary>
        ///
        /// <param name="name">
        ///     The <see cref="String">String</see> key of the entry to remove. The key can be null.</param>
        ///
        /// <exception cref="System.NotSupportedException">
        ///     The collection is read-only.</exception>
        ///
        /// <seealso cref="OmsElementTypeInfo" />
        /// <seealso cref="OmsElementTypeInfoCollection" />
        public virtual void Remove(string name)
        {
            if (IsReadOnly)
                throw new System.NotSupportedException("Collection Read Only");

            // Removes every entry stored under the name, not just the first.
            BaseRemove(name);
        } // Remove()
        /// <summary>
        ///     Sets the value of an entry in the
        ///     collection.
        /// </summary>
        ///
        /// <param name="name">
        ///     The <see cref="String">String</see> key of the entry to add. The key can be null.</param>
        ///
        /// <param name="value">
        ///     The <see cref="OmsElementTypeInfo">OmsElementTypeInfo</see> instance that represents the new
        ///     value of the entry to add. The value can be nulll.</param>
        ///
        /// <exception cref="System.NotSupportedException">
        ///     The collection is read-only.</exception>
        ///
        /// <seealso cref="OmsElementTypeInfo" />
        /// <seealso cref="OmsElementTypeInfoCollection" />
        public virtual void Set(string name, OmsElementTypeInfo value)
        {
            if (IsReadOnly)
                throw new System.NotSupportedException("Collection Read Only");

            // Replaces the first entry with this name, or adds a new entry if none exists.
            BaseSet(name, value);
        } // Set()
        #endregion

        #region Properties
        /// <summary>
        /// Gets the collection of keys contained in the <see cref="OmsElementTypeInfoCollection"/>.
        /// </summary>
        public virtual string[] AllKeys { get { return BaseGetAllKeys(); } }
        /// <summary>
        /// Indicates an entry's value in the <see cref="OmsElementTypeInfoCollection"/>
        /// </summary>
        public OmsElementTypeInfo this[int index] { get { return (OmsElementTypeInfo)BaseGet(index); } }
        /// <summary>
        /// Indicates an entry's value in the <see cref="OmsElementTypeInfoCollection"/>
        /// </summary>
        public OmsElementTypeInfo this[string name]
        {
            get { return (OmsElementTypeInfo)BaseGet(name); }
            set
            {
                if (IsReadOnly) 
                    throw new System.NotSupportedException("Collection Read Only");

                // This has the same effect as Set: it replaces the first match or adds a new
                // entry.
                BaseSet(name, value);
            }
        }
        #endregion

        /// <summary>
        /// Check whether included an instance with the sepecifed name.
        /// </summary>
        /// <param name="name">name of the instance.</param>
        /// <returns>true if an instance with the specified name is included; otherwise, false.</returns>
        public bool ContainsKey(string name) { return BaseGet(name) != null; }
    }
}
