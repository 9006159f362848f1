using LicenseChangedHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using CollectionChangedHandler = ZaltaVex.Licensing.v3.CollectionEventHandler;
using CollectionChangeArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using SerializationMode = ZaltaVex.Licensing.v3.LicenseSaveType;
using UpdateLevel = ZaltaVex.Licensing.v3.PeekResult;
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

#endregion

namespace ZaltaVex.Licensing.v3
{
    #region Limit

    /// <summary>
    /// Base of every licence restriction. A limit owns an optional tree of child limits, passes
    /// change events up to its licence, and round-trips through a single "Limit" XML element.
    /// Cloning, comparison and runtime serialization all reuse that XML form.
    /// </summary>
    [Serializable]
    [System.Runtime.InteropServices.ComVisible(true)]
	public abstract partial class
        Limit : IDisposable, IChange, IComparable, ICloneable, ISerializable
    {
        #region Variables

        [NonSerialized]
        private SecureLicense license;
        internal string typeNameOverride;
        private LicenseChangedHandler onChange;
        private bool disposed = false;

        string limitId = Guid.NewGuid().ToString("N");

        private LimitCollection limits;

        private LicenseChangedHandler onLimitsChanged;
        internal LimitCollection _parentCollection;

        #endregion


        #region Events

        event LicenseChangedHandler IChange.Changed
        {
            add { lock (this) { onChange += value; } }
            remove { lock (this) { onChange -= value; } }
        }

        #endregion


        #region Constructors/Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Limit"/> class.
        /// </summary>
        protected Limit()
        {
        }

        /// <summary>
        /// Releases the resources used by the <see cref="Limit"/> and its child limits.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>True</c> to release both managed and unmanaged resources; otherwise, <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Disposal only sets the flag and cascades to the children; no resources are released
            // here.
            this.disposed = true;

            if (HasChildLimits)
                foreach (Limit limit in Limits)
                    limit.Dispose(disposing);

        }


        /// <summary>
        /// Marks the <see cref="Limit"/> and its child limits as disposed.
        /// </summary>
        ~Limit()
        {
            // The finalizer takes the same path with disposing set to false.
            Dispose(false);
        }


        #endregion


        #region Properties

        /// <summary>
        /// Gets the description of the <see cref="Limit"/>.
        /// </summary>
        public abstract string Description
        {
            get;
        }

        /// <summary>
        /// Gets the name of the <see cref="Limit"/>.
        /// </summary>
        public abstract string Name
        {
            get;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value><c>true</c> if this instance is disposed; otherwise, <c>false</c>.</value>
        public bool IsDisposed
        {
            get { return this.disposed; }
        }

        /// <summary>
        /// When implemented in a derived class, gets a value indicating whether
        /// the <see cref="Limit"/> shows a user interface.
        /// </summary>
        /// <value>
        /// <see langword="True"/> if any of the <see cref="Children"/> shows a user interface.
        /// </value>
        public virtual bool IsGui
        {
            get
            {
                if (HasChildLimits)
                {
                    foreach (Limit limit in Limits)
                        if (limit.IsGui) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Gets or sets the unique ID for this limit.
        /// </summary>
        /// <value>The unique ID for this limit.</value>
        public string LimitId
        {
            get { return limitId; }
            set
            {
                // The licence is notified before the value is compared, so it sees an edit even
                // when the ID is set to its current value. A null value is rejected only when it
                // differs from the current ID.
                AssertNotReadOnly();
                if (limitId != value)
                {
                    if (value == null) throw new ArgumentNullException(SR.GetString("E_PropertyCannotBeNull", new object[] { "LimitId" }));
                    limitId = value;
                    OnChanged("LimitId");
                }
            }
        }

        /// <summary>
        /// Gets the ID of this <see cref="Limit"/> prefixed with the
        /// type name of its <see cref="License"/>.
        /// </summary>
        /// <value>The qualified ID.</value>
        public string UniqueId
        {
            get
            {
                string cachedLimitIdRef = cachedLimitRef;

                if (cachedLimitIdRef == null)
                {
                    // The qualified ID is built once and cached, so later reads return the stored
                    // string.
                    cachedLimitRef = License.Type + "." + limitId;
                }
                return cachedLimitRef;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="SecureLicense"/> that this
        /// <see cref="Limit"/> is a member of.
        /// </summary>
        /// <value>The parent <see cref="SecureLicense"/>.</value>
        public SecureLicense License
        {
            get { return license; }
            set
            {
                // The licence is notified before the change, and then the new licence is pushed
                // down the whole subtree: first to the collection, then to each child recursively.
                AssertNotReadOnly();
                license = value;

                OnChanged("License");

                // propagate the license to any of our limits
                // if we have limits.
                if (HasChildLimits)
                {
                    limits.License = value;

                    foreach (Limit limit in limits)
                        limit.License = value;
                }
            }
        }

        /// <summary>
        /// Gets the fully-qualified type name.
        /// </summary>
        /// <value>
        /// <para>A <see cref="String"/> containing the fully-qualified
        /// type name.</para>
        /// </value>
        public virtual string QualifiedTypeName
        {
            get
            {
                // An override keeps the exact name the limit was created from, so it is written
                // back unchanged.
                if (typeNameOverride != null) return typeNameOverride;
                return GetType().AssemblyQualifiedName;
            }
        }

        /// <summary>
        /// Gets the child <see cref="Limit"/>s of the <see cref="Limit"/>.
        /// </summary>
        /// <value>The contained <see cref="LimitCollection"/> of <see cref="Limit"/>s.</value>
        public LimitCollection Limits
        {
            get
            {
                // The collection is created on first access and owned by this limit. Its Changed
                // event is wired exactly once.
                if (limits == null)
                {
                    limits = new LimitCollection(license, this);
                    limits.Changed += new CollectionChangedHandler(limits_Changed);
                }

                // Read-only state is applied lazily. A collection fetched after its licence became
                // read-only is locked at that point.
                if (license != null && license.IsReadOnly)
                {
                    if (!limits.IsReadOnly)
                        limits.MakeReadOnly();
                }
                return limits;
            }
        }

        void limits_Changed(object sender, CollectionChangeArgs e)
        {
            OnCollectionChanged(sender, "Limits", e);
            IChange item = e.Element as IChange;
            if (e.Action == CollectionChangeAction.Add)
            {
                // One shared delegate is subscribed to every added child, so the same instance can
                // be unsubscribed when a child is removed.
                if (onLimitsChanged == null)
                    onLimitsChanged = new LicenseChangedHandler(item_Changed);
                item.Changed += onLimitsChanged;
                return;
            }

            if (e.Action == CollectionChangeAction.Remove)
                item.Changed -= onLimitsChanged;
        }

        void item_Changed(object sender, ChangeEventArgs e)
        {
            OnChanged(e);
        }

        /// <summary>
        /// Gets the <see cref="LimitCollection"/> this <see cref="Limit"/> belongs to.
        /// </summary>
        /// <value>The parent collection.</value>
        public LimitCollection ParentLimits
        {
            get { return _parentCollection; }
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="Limit"/>
        /// contains other <see cref="Limit"/>s.
        /// </summary>
        /// <value>
        /// True if the Limit contains any limits.
        /// </value>
        public bool HasChildLimits
        {
            // HasChildren does not create the collection, unlike Children, so it can be called
            // freely without side effects.
            get { return limits != null && limits.Count > 0; }
        }

        /// <summary>
        /// Gets a <see cref="String"/> containing information
        /// specific to the <see cref="Limit"/> object.
        /// </summary>
        /// <value>Override to return a string of text describing the <see cref="Limit"/>.</value>
        public virtual string SummaryText
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the name of the <see cref="Limit"/> together with its <see cref="SummaryText"/>.
        /// </summary>
        public string DisplayText
        {
            get
            {
                // Without summary text, only the name is shown. Otherwise the format gives, for
                // example, "Trial, (30 days)".
                if (SummaryText == null) return Name;
                return String.Format("{0}, ({1})", Name, SummaryText);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Writes the settings of the <see cref="Limit"/> to XML.
        /// </summary>
        protected abstract bool WriteToXml(XmlWriter writer, SerializationMode signing);

        /// <summary>
        /// Reads the settings of the <see cref="Limit"/> from XML.
        /// </summary>
        protected abstract bool ReadFromXml(XmlReader reader);

        /// <summary>
        /// Validates the <see cref="Limit"/> against a
        /// <see cref="SecureLicenseContext"/> and all its <see cref="Children"/>.
        /// </summary>
        /// <param name="context">The <see cref="SecureLicenseContext"/> to use to validate.</param>
        /// <returns>
        /// <see cref="ValidationResult.Valid"/> if no errors were encountered;
        /// otherwise the first result that was not valid.
        /// </returns>
        public virtual ValidationResult Validate(SecureLicenseContext context)
        {
            Check.NotNull(context, "context");
            return ValidateCore(context);
        }

        private ValidationResult ValidateCore(SecureLicenseContext context)
        {
            Check.NotNull(context, "context");
            // Children are validated in order, and the first result that is not Valid stops the
            // walk and is returned.
            if (HasChildLimits)
                foreach (Limit limit in limits)
                {
                    ValidationResult result = limit.Validate(context);
                    if (result != ValidationResult.Valid) return result;
                }
            return ValidationResult.Valid;
        }

        /// <summary>
        /// Tests the <see cref="Limit"/>'s restrictions against a
        /// <see cref="SecureLicenseContext"/>.
        /// </summary>
        /// <param name="context">The <see cref="SecureLicenseContext"/> to use to validate.</param>
        /// <returns>
        /// <see cref="ValidationResult.Valid"/> if all <see cref="Children"/> grant it;
        /// otherwise the first result that was not valid.
        /// </returns>
        public virtual ValidationResult Granted(SecureLicenseContext context)
        {
            Check.NotNull(context, "context");
            return GrantedCore(context);
        }

        private ValidationResult GrantedCore(SecureLicenseContext context)
        {
            if (HasChildLimits)
                foreach (Limit limit in limits)
                {
                    // As with validation, the first child that is not granted decides the result,
                    // and later children are not checked.
                    ValidationResult result = limit.Granted(context);
                    if (result != ValidationResult.Valid) return result;
                }
            return ValidationResult.Valid;
        }

        /// <summary>
        /// Peeks at the <see cref="Limit"/> without validating it.
        /// </summary>
        /// <param name="context">The <see cref="SecureLicenseContext"/>
        /// to use to peek.</param>
        /// <returns>
        /// <para>The combined result of the <see cref="Children"/>.</para>
        /// </returns>
        public virtual UpdateLevel Peek(SecureLicenseContext context)
        {
            return PeekCore(context);
        }

        private UpdateLevel PeekCore(SecureLicenseContext context)
        {
            // Combining child results is left to the collection. A limit without children reports
            // UpdateLevel.None.
            if (HasChildLimits)
            {
                return limits.Peek(context);
            }
            return PeekResult.Valid;
        }

        internal bool SaveToXml(XmlWriter writer, SerializationMode signing)
        {
            Check.NotNull(writer, "writer");

            writer.WriteStartElement("Limit");

            writer.WriteAttributeString("type", GetLimitName());
            // A type name is written only when it cannot be rebuilt from the short "type" name.
            // This applies when the limit was created from a full type name, or when its class
            // lives outside this assembly.
            if (typeNameOverride != null || GetType().Assembly.FullName != typeof(Limit).Assembly.FullName)
                writer.WriteAttributeString("netType", QualifiedTypeName);

            writer.WriteAttributeString("id", limitId);

            // The derived writer adds its own attributes and content before the children are
            // written, so attributes come first in the element.
            if (!WriteToXml(writer, signing)) return false;

            // write child limits if available
            if (HasChildLimits)
                foreach (Limit lim in limits)
                    if (!lim.SaveToXml(writer, signing)) return false;

            writer.WriteEndElement();
            return true;
        }

        internal bool LoadFromXml(XmlReader reader)
        {
            Check.NotNull(reader, "reader");

            reader.MoveToContent();
            if (reader.Name != "Limit") return false;

            string type = reader.GetAttribute("type");
            if (type == null)
                throw new SecureLicenseException("E_MissingXmlAttribute", new object[] { "type", "Limit" });

            // Case-sensitive, culture-invariant comparison. "use" does not match a UseLimit, whose
            // name is "Use".
            if (string.Compare(type, GetLimitName(), false, System.Globalization.CultureInfo.InvariantCulture) != 0)
                throw new SecureLicenseException("E_LimitValueMismatch",
                    new object[] { type, "type" });

            // The id attribute is optional.
            this.limitId = reader.GetAttribute("id");
            if (limitId == null)
                limitId = Guid.NewGuid().ToString("N");

            // Child limits are not read here. A derived ReadFromXml must call ReadChildren itself
            // if it supports nesting.
            if (!ReadFromXml(reader))
                return false;

            return true;
        }

        /// <summary>
        /// This method is for readers who are already
        /// positioned at the node encompassing the limit.
        /// </summary>
        protected bool ReadChildLimit(XmlReader reader)
        {
            Limit limit = ReadLimit(reader, license);

            if (limit != null)
            {
                Limits.Add(limit);
                return true;
            }
            return false;
        }

        protected bool ReadChildLimits(XmlReader reader)
        {
            // An empty element has no end tag, so one Read consumes it and the reader is left past
            // the limit.
            bool wasEmpty = reader.IsEmptyElement;
            if (wasEmpty)
            {
                reader.Read();
                return true;
            }

            reader.Read();
            reader.MoveToContent();

            while (!reader.EOF)
            {
                // Reaching the end tag means the parent's children are finished. The end tag is
                // consumed so the caller continues after it.
                if (!reader.IsStartElement())
                {
                    reader.Read();
                    return true;
                }

                if (reader.Name != "Limit")
                {
                    // A non-Limit element is not parsed. Read only steps into or past its start
                    // tag, and its contents are then scanned by the same loop.
                    reader.Read();
                }
                else
                {
                    if (!ReadChildLimit(reader))
                        return false;
                }
            }
            return true;
        }

        internal static Limit ReadLimit(XmlReader reader, SecureLicense license)
        {
            reader.MoveToContent();
            if (!reader.IsStartElement()) return null;
            if (reader.Name != "Limit") return null;

            // "netType" wins over "type", so limits from other assemblies are recreated from their
            // full type name.
            string limitType = reader.GetAttribute("netType");
            if (limitType == null)
                limitType = reader.GetAttribute("type");

            if (limitType == null) return null;

            Limit limit = CreateLimitFromName(limitType);
            // The licence is attached before loading, so child limits read during ReadFromXml
            // inherit it through ReadChild.
            if (limit != null) limit.License = license;

            if (limit == null) return null;
            if (!limit.LoadFromXml(reader)) return null;
            return limit;
        }

        /// <summary>
        /// When overriden in a derived class, returns a custom name for the
        /// <see cref="Limit"/> when it is serialized.
        /// </summary>
        /// <returns>
        /// <para>The type name without the "Limit" suffix, or <see cref="Name"/>
        /// if the type name does not end with it.</para>
        /// </returns>
        protected internal virtual string GetLimitName()
        {
            string name = GetType().Name;
            // The "Limit" suffix is 5 characters long, so "TrialLimit" yields "Trial", which
            // matches the built-in names in CreateLimit.
            if ((name).EndsWith("Limit"))
                return name.Substring(0, name.Length - 5);
            return Name;
        }

        /// <summary>
        /// Raises the change event for a property of the <see cref="Limit"/>.
        /// </summary>
        /// <param name="param">The name of the changed property.</param>
        protected void OnChanged(string param)
        {
            if (onChange != null)
            {
                ChangeEventArgs e = new ChangeEventArgs(param, this);
                onChange(this, e);
            }
        }

        protected void OnChanged(ChangeEventArgs e)
        {
            if (onChange != null)
            {
                onChange(this, e);
            }
        }

        protected void OnCollectionChanged(object sender, string param, CollectionChangeArgs e)
        {
            if (onChange != null)
            {
                ChangeEventArgs args = new ChangeEventArgs(param, this, e.Element, e.Action);
                onChange(this, args);
            }

            // Besides raising its own event, the limit notifies the owning licence of child
            // changes, but only for items that themselves raise changes.
            if (e.Element is IChange && license != null)
            {
                License.AttachChangeBubbler(e);
            }
        }

        protected void AssertNotReadOnly()
        {
            // Signals the licence that an edit is starting; a limit without a licence edits
            // silently.
            if (license != null)
                license.EnsureWritable();
        }

        /// <summary>
        /// Gets the index of the <see cref="Limit"/> within the limit tree
        /// of its <see cref="License"/>.
        /// </summary>
        /// <returns>The index of the <see cref="Limit"/> within the limit tree
        /// or -1 if the index is not found.</returns>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public int GetTreeIndex()
        {
            int index = 0;

            if (license == null) return -1;

            // Indexes count depth-first in pre-order across the whole licence tree. For top-level
            // [A(B, C), D], the indexes are A=0, B=1, C=2, D=3.
            return IndexOfCore(license.Limits, this, ref index);
        }

        static int IndexOfCore(LimitCollection limits, Limit limit, ref int index)
        {
            foreach (Limit limit2 in limits)
            {
                if (ReferenceEquals(limit2, limit))
                    return index;

                // The counter is shared by reference, so it keeps counting through every subtree
                // already searched.
                index++;

                if (limit2.HasChildLimits)
                {
                    int i = IndexOfCore(limit2.Limits, limit, ref index);
                    if (i != -1) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Creates the <see cref="Limit"/> with the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The new Limit object associated with the Limit node name.</returns>
        /// <remarks>
        /// Names that are not built in are resolved through reflection.
        /// </remarks>
        [ReflectionPermissionAttribute(SecurityAction.Demand)]
        public static Limit CreateLimitFromName(string name)
        {
            Check.NotNull(name, "name");

            // check built-in types first.
            switch (name)
            {
                case "Script":
                    return new ScriptLimit();
                case "Use":
                    return new UseLimit();
                case "OS":
                    return new OSLimit();
                case "TimeServer":
                    return new TimeServerLimit();
                case "Version":
                    return new VersionLimit();
                case "Service":
                    return new ServiceLimit();
                case "Activation":
                    return new ActivationLimit();
                case "Time":
                    return new TimeLimit();
                case "Splash":
                    return new SplashLimit();
                case "Runtime":
                    return new RuntimeLimit();
                case "Sessions":
                    return new SessionsLimit();
                case "LicenseServer":
                    return new LicenseServerLimit();
                case "Trial":
                    return new TrialLimit();
                case "Publisher":
                    return new PublisherLimit();
                case "IPAddress":
                    return new IPAddressLimit();
                case "Upgrade":
                    return new UpgradeLimit();
                case "Application":
                    return new ApplicationLimit();
                case "Registration":
                    return new RegistrationLimit();
                case "Beta":
                    return new BetaLimit();
                case "Floating":
                    return new FloatingLimit();
                case "DomainName":
                    return new DomainNameLimit();
                case "Designtime":
                    return new DesigntimeLimit();
                case "Or":
                    return new OrLimit();
            }

            Limit limit = null;
            bool found = false;

            try
            {
                Type typeObj = null;

                // a short name is looked up in the namespace of Limit.
                if (name.IndexOf('.') == -1)
                {
                    typeObj = Assembly.GetExecutingAssembly().GetType(typeof(Limit).Namespace + "." + name + "Limit", false, true);

                    if (typeObj == null)
                        typeObj = Type.GetType(typeof(Limit).Namespace + "." + name + "Limit," +
                            Assembly.GetExecutingAssembly().GetName().Name, false, true);
                }

                // allow a fully qualified typename and get fully qualified type
                if (typeObj == null)
                {
                    // A name that reaches this point is used as a full type name. The flag records
                    // that, so the name is kept as typeNameOverride and later written back as
                    // "netType".
                    typeObj = Type.GetType(name, true);
                    found = true;
                }

                limit = Activator.CreateInstance(typeObj) as Limit;

                if (found)
                    limit.typeNameOverride = name;

            }
            catch (System.ComponentModel.LicenseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SecureLicenseException("E_LimitDoesNotExist", ex, new object[] { name });
            }
            return limit;
        }

        #region IChange Members

        void IChange.MakeReadOnly()
        {
            MakeReadOnly();
        }

        /// <summary>
        /// When implemented in a derived class, prevents modifications to the
        /// limit by the user.
        /// </summary>
        protected internal virtual void MakeReadOnly()
        {
            // Read-only is applied to the whole subtree. Derived classes add their own state and
            // should call this base method.
            if (HasChildLimits)
            {
                foreach (Limit limit in limits)
                    limit.MakeReadOnly();
            }
        }

        #endregion

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return Name;
        }

        #endregion

        #region Comparable

        /// <summary>
        /// Compares this object to another.
        /// </summary>
        /// <remarks>
        /// <para>Limits of a compatible type are compared by their XML without
        /// their IDs. Other limits of the same license are compared by their
        /// position in the license; all others by their <see cref="Name"/>.</para>
        /// </remarks>
        /// <param name="limit">The limit to compare to.</param>
        /// <returns>
        /// <para>A 32-bit signed integer that indicates the sort order.</para>
        /// </returns>
        public virtual int CompareTo(Limit limit)
        {
            // The test runs in one direction only. A base-type limit compared with a derived one
            // takes the XML path, but the reverse call falls through to position or name, so the
            // result is not symmetric.
            bool limitTypeEqual = (this.GetType().IsAssignableFrom(limit.GetType()));
            if (!limitTypeEqual)
            {
                if (ReferenceEquals(limit.License, License) && License != null)
                {
                    // Positions come only from the licence's top-level collection. A nested limit
                    // gets -1 there and sorts before every top-level limit.
                    int thisContextIndex = License.Limits.IndexOf(this);
                    return thisContextIndex.CompareTo(License.Limits.IndexOf(limit));
                }
                return Name.CompareTo(limit.Name);
            }

            StringBuilder unsignedX = new StringBuilder();
            StringBuilder unsignedY = new StringBuilder();

            using (StringWriter stringWriter = new StringWriter(unsignedX))
            {
                XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
                SaveToXml(xmlWriter, LicenseSaveType.Signing);
                xmlWriter.Close();
            }

            using (StringWriter stringWriter = new StringWriter(unsignedY))
            {
                XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
                limit.SaveToXml(xmlWriter, LicenseSaveType.Signing);
                xmlWriter.Close();
            }

            // strip the ids from both documents
            foreach (StringBuilder wh in new StringBuilder[] { unsignedX, unsignedY })
            {
                string xml = wh.ToString();

                // Every ` id="..."` attribute is removed, including those of nested child limits,
                // so two limits that differ only in their generated IDs compare as equal. For
                // example, `<Limit type="Use" id="ab12">` becomes `<Limit type="Use">`.
                int index = xml.IndexOf(" id=\"");
                while (index > -1)
                {
                    // The search starts 5 characters on, just past ` id="`, so the opening quote
                    // is not taken as the closing one.
                    int end = xml.IndexOf("\"", index + 5);

                    if (end != -1)
                    {
                        // Removes the space, the name, both quotes and the value. The string is
                        // re-read because the builder has changed.
                        wh.Remove(index, (end - index) + 1);
                        xml = wh.ToString();
                    }
                    else
                        index += 5;

                    index = xml.IndexOf(" id=\"", index);
                }
            }

            return unsignedX.ToString().CompareTo(unsignedY.ToString());
        }

        int IComparable.CompareTo(object obj)
        {
            // Any limit sorts after null. A non-limit argument throws instead of comparing.
            if (obj == null) return +1;
            if (!(obj is Limit)) throw new InvalidCastException();
            return CompareTo(obj as Limit);
        }

        #endregion


        #region IClonable Members

        /// <summary>
        /// Makes a deep copy of the limit.
        /// </summary>
        /// <returns>
        /// A new Limit object that is a copy of the current instance.
        /// </returns>
        object ICloneable.Clone()
        {
            // The copy is rebuilt from this limit's XML, so it includes children and every setting
            // the derived writer emits.
            Limit limit = Activator.CreateInstance(GetType()) as Limit;

            StringBuilder unsignedX = new StringBuilder();
            using (StringWriter stringWriter = new StringWriter(unsignedX))
            {
                XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
                SaveToXml(xmlWriter, LicenseSaveType.Signing);
                xmlWriter.Close();
            }

            XmlTextReader reader = new XmlTextReader(unsignedX.ToString(), XmlNodeType.Element, null);
            limit.LoadFromXml(reader);
            reader.Close();

            // change the LimitId of all the limits to new ones

            CloneChildLimitIds(limit);

            return limit;
        }

        private void CloneChildLimitIds(Limit limit)
        {
            // Every limit in the copied tree gets a new ID, so the clone never shares IDs with its
            // source. The copy has no licence attached, so no licence edit is signalled.
            limit.LimitId = Guid.NewGuid().ToString("N");

            if (limit.HasChildLimits)
                foreach (Limit lim in limit.Limits)
                    CloneChildLimitIds(lim);
        }

        #endregion

        #region ISerializable Members

        /// <summary>
        /// Runtime serialization stores only the XML text. The licence field is not serialized, so
        /// a deserialized limit has no licence until one is assigned.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
                SaveToXml(xmlWriter, LicenseSaveType.Signing);
                info.AddValue("Limit", stringWriter.ToString());
            }
        }

        /// <summary>
        /// Rebuilds the limit from the stored XML using the same loader as the licence file.
        /// </summary>
        private Limit(SerializationInfo info, StreamingContext context)
        {
            XmlTextReader reader = new XmlTextReader(info.GetString("Limit"), XmlNodeType.Element, null);
            LoadFromXml(reader);
        }

        private string cachedLimitRef;

        #endregion
    }

    #endregion
}
