/*
 * Holds one license's settings, limits, serial number and value dictionaries, and loads them from
 * XML and writes them back. The protected part of the XML is a scrambled, AES-encrypted, base64
 * "Data" element, and it is re-encrypted only when something inside it changed. Change
 * notifications from the child collections, the serial number and each limit all pass through
 * ApplyChange. ApplyChange decides whether the cached ciphertext must be discarded and then
 * forwards the event to subscribers of IChange.Changed. Getters of protected members call
 * EnsureDecrypted first, setters call EnsureModifiable, and MakeReadOnly freezes the license and
 * its children. Validate checks or auto-assigns a serial number, then checks the allowed component
 * names and the limits, and restores the earlier serial text when validation fails.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Security.Cryptography;
    using System.Security.Permissions;
    using System.Text;
    using System.Threading;
    using System.Xml;

    /// <summary>
    /// For ISerializable the whole license is stored as one XML string under "SecureLicense",
    /// produced by SerializeXml without a key. The deserialization constructor reads it back
    /// through LoadFromString.
    /// </summary>
    [Serializable, ComVisible(true)]
    internal sealed class SecureLicense : License, ISerializable, IChange
    {
        /// <summary>
        /// Cached base64 text of the Data element, already wrapped into indented lines. Null means
        /// there is no reusable ciphertext, so Save must encrypt afresh or write the properties in
        /// plain XML. ApplyChange, ClearEncryptedData and the end of Save can null it.
        /// </summary>
        private string encryptedData;
        /// <summary>
        /// When this is non-null and non-empty, ApplyChange treats every change as one that
        /// invalidates the ciphertext, even for the normally exempt property names.
        /// </summary>
        internal ArrayList pendingChanges;
        /// <summary>
        /// Filled by context.TryParseSerial inside CheckSerialNumber. Byte 0 is tested as feature
        /// flags by HasFeature. The bytes from index 1 on are read in groups of four, and each
        /// nonzero group names a limit to extend.
        /// </summary>
        private byte[] localBits;
        /// <summary>
        /// Read by Dispose and StartCleanupThread. While it is false, Dispose unhooks the shutdown
        /// handlers and StartCleanupThread starts no thread.
        /// </summary>
        private bool cleanupEnabled;
        internal bool isInitialized;
        /// <summary>
        /// Minimum and maximum are the same 3.0 instance, so the LicenseVersion setter accepts only
        /// 3.0. LoadFromReader rejects only versions below it.
        /// </summary>
        internal static readonly Version MinimumVersion = new Version(3, 0);
        internal static readonly Version[] SupportedVersions = new Version[] { MinimumVersion };
        public static readonly Version MaximumVersion = MinimumVersion;
        /// <summary>
        /// Subscribers of IChange.Changed. Adding and removing happen under lock(this), but
        /// ApplyChange invokes the delegate without that lock.
        /// </summary>
        private ChangeHandler changed;
        /// <summary>
        /// Created once on first use, so that SubscribeChildChanges can remove exactly the delegate
        /// instance it added.
        /// </summary>
        private ChangeHandler childChangedHandler;
        private EventHandler shutdownHandler;
        private string keyName;
        private string signature;
        private string comments;
        internal LicenseFile licenseFile;
        private LimitCollection limits;
        private StringCollection classes;
        private LicenseValuesDictionary values;
        private LicenseValuesDictionary metaValues;
        private LicenseValuesDictionary registrationInfo;
        private LicenseResourceCollection resources;
        private string eulaAddress;
        private string type;
        private SerialNumberInfo serialNumber;
        private bool unlockBySerial;
        private bool valuesAreEncrypted;
        private bool isTemplate;
        private CacheEntry cache;
        /// <summary>
        /// Process-wide table keyed by licenseId. Every SecureLicense instance with the same id
        /// gets the same SessionValues table.
        /// </summary>
        private static Hashtable sharedCache = new Hashtable();
        private bool isReadOnly;
        /// <summary>
        /// Set by MakeReadOnly to the current local time in ticks. Validate treats 0, meaning the
        /// license was never made read-only, as invalid, just like a missing signature.
        /// </summary>
        private long readOnlyTicks;
        /// <summary>
        /// Set when a serial that differs from the current text is checked or assigned during
        /// validation. SerialChangedOnUnlock exposes it.
        /// </summary>
        private bool serialChanged;
        private bool showAsTemplate;
        /// <summary>
        /// True only inside Validate. Any change raised meanwhile clears the ciphertext, whatever
        /// its property name.
        /// </summary>
        private bool isValidating;
        /// <summary>
        /// Bytes that DecryptData expects at the start of the decrypted plaintext. A mismatch makes
        /// decryption report failure.
        /// </summary>
        private static readonly byte[] encryptedHeader = new byte[] { 60, 82, 111, 111, 116, 62 };
        /// <summary>
        /// Set while LicenseManagerState loads decrypted properties. During that time ApplyChange
        /// raises nothing, and EnsureWritable skips its read-only and encryption checks.
        /// </summary>
        private bool suppressChecks;
        private Thread flushThread;

        /// <summary>
        /// Starts true, so a new license gets encrypted at its first keyed Save. LoadFromReader and
        /// LoadProperties clear it after a successful load.
        /// </summary>
        private bool needsReEncrypt = true;
        private Version version = MaximumVersion;
        /// <summary>
        /// Default id is a GUID in "N" format (32 hex digits, no dashes). It is written as the
        /// licenseId attribute and keys sharedCache.
        /// </summary>
        private string licenseId = Guid.NewGuid().ToString("N");
        private LicenseValuesDictionary editorState = new LicenseValuesDictionary();
        /// <summary>
        /// These defaults match the values Save leaves out. An attribute for each of these settings
        /// is written only when its value differs from the default here.
        /// </summary>
        private AdminRequirement requiredAdmin = AdminRequirement.None;
        private bool demandAuthenticationForWeb = true;
        private bool disallowImpersonationForWeb = true;
        private SecureStorageRequirement secureStorageRequirement = SecureStorageRequirement.Required;
        private bool hardFailureIfFormShown = true;

        /// <summary>
        /// Handler add and remove are serialized on this instance, so concurrent subscriptions do
        /// not lose delegates.
        /// </summary>
        event ChangeHandler IChange.Changed
        {
            add
            {
                lock (this)
                {
                    this.changed += value;
                }
            }
            remove
            {
                lock (this)
                {
                    this.changed -= value;
                }
            }
        }

        /// <summary>
        /// Wraps a collection change in ChangeEventArgs and pushes the collection as the first
        /// sender, so listeners can trace the chain. With no subscribers it returns before
        /// ApplyChange, so neither the event nor the ciphertext reset happens on this path.
        /// </summary>
        private void RaiseChanged(object sender, string name, object element, CollectionChangeAction action)
        {
            if (this.changed != null)
            {
                ChangeEventArgs args = new ChangeEventArgs(name, this, element, action);
                args.Senders.Push(sender);
                this.ApplyChange(args);
            }
        }

        /// <summary>
        /// Same as RaiseChanged but for a plain property change. It does nothing when no one is
        /// subscribed.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            if (this.changed != null)
            {
                ChangeEventArgs args = new ChangeEventArgs(name, this);
                this.ApplyChange(args);
            }
        }

        /// <summary>
        /// Decides whether a change invalidates the cached ciphertext, then notifies subscribers.
        /// Outside validation and with no pending changes, the listed names (most of them stored
        /// outside the Data element) keep the ciphertext. Any other name clears it and sets
        /// needsReEncrypt. For example, a KeyName change keeps encryptedData, while a Comments
        /// change drops it.
        /// </summary>
        private void ApplyChange(ChangeEventArgs change)
        {
            // During decryption loading the reset and the event are both skipped. Otherwise
            // reading the decrypted properties would discard the ciphertext they came from.
            if (this.suppressChecks)
            {
                return;
            }
            bool reset = this.isValidating || (this.pendingChanges != null && this.pendingChanges.Count > 0);
            if (!reset)
            {
                switch (change.PropertyName)
                {
                    case "EditorState":
                    case "MetaValues":
                    case "RegistrationInfo":
                    case "Signature":
                    case "IsNew":
                    case "KeyName":
                        break;
                    default:
                        reset = true;
                        break;
                }
            }
            if (reset)
            {
                this.needsReEncrypt = true;
                this.encryptedData = null;
            }
            if (this.changed != null)
            {
                this.changed(this, change);
            }
        }

        /// <summary>
        /// Drops the cached ciphertext without setting needsReEncrypt. Because encryptedData is
        /// then null, the next keyed Save encrypts again, and an unkeyed Save of decrypted values
        /// writes plain Properties.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ClearEncryptedData()
        {
            this.encryptedData = null;
        }

        /// <summary>
        /// The shutdown handler is hooked to domain unload, process exit and WinForms exit. Dispose
        /// or OnShutdown removes it again.
        /// </summary>
        public SecureLicense()
        {
            this.Initialize();
            this.shutdownHandler = new EventHandler(this.OnShutdown);
            AppDomain.CurrentDomain.DomainUnload += this.shutdownHandler;
            AppDomain.CurrentDomain.ProcessExit += this.shutdownHandler;
            System.Windows.Forms.Application.ApplicationExit += this.shutdownHandler;
        }

        /// <summary>
        /// Shared by both constructors. It creates the child collections and subscribes to each
        /// one's change event, so every edit reaches ApplyChange. limits.BeginUse is paired with
        /// the EndUse calls in Dispose.
        /// </summary>
        private void Initialize()
        {
            this.limits = new LimitCollection(this, this);
            this.limits.BeginUse();
            this.limits.Changed += new CollectionChangedHandler(this.OnLimitsChanged);
            this.values = new LicenseValuesDictionary();
            this.values.Changed += new CollectionChangedHandler(this.OnValuesChanged);
            this.metaValues = new LicenseValuesDictionary();
            this.metaValues.Changed += new CollectionChangedHandler(this.OnMetaValuesChanged);
            this.registrationInfo = new LicenseValuesDictionary();
            this.registrationInfo.Changed += new CollectionChangedHandler(this.OnRegistrationInfoChanged);
            this.classes = new StringCollection();
            this.classes.Changed += new CollectionChangedHandler(this.OnClassesChanged);
            this.resources = new LicenseResourceCollection();
            this.resources.Changed += new CollectionChangedHandler(this.OnResourcesChanged);
            this.serialNumber = new SerialNumberInfo(this);
            ((IChange) this.serialNumber).Changed += new ChangeHandler(this.OnSerialNumberChanged);
        }

        /// <summary>
        /// The serial number's own events arrive here. Pushing the sender records the serial object
        /// in the args before ApplyChange applies the usual name rules.
        /// </summary>
        private void OnSerialNumberChanged(object sender, ChangeEventArgs e)
        {
            e.Senders.Push(sender);
            this.ApplyChange(e);
        }

        private void OnRegistrationInfoChanged(object sender, CollectionChangeArgs e)
        {
            this.RaiseChanged(sender, "RegistrationInfo", e.Element, e.Action);
        }

        /// <summary>
        /// EnsureModifiable throws on a read-only or still-encrypted license and otherwise marks
        /// the license for re-encryption. SubscribeChildChanges then hooks or unhooks the limit's
        /// own Changed event.
        /// </summary>
        private void OnLimitsChanged(object sender, CollectionChangeArgs e)
        {
            this.EnsureModifiable();
            this.RaiseChanged(sender, "Limits", e.Element, e.Action);
            this.SubscribeChildChanges(e);
        }

        /// <summary>
        /// Receives changes from individual limits and resources hooked by SubscribeChildChanges.
        /// The sender is pushed before the shared handling.
        /// </summary>
        private void OnChildChanged(object sender, ChangeEventArgs e)
        {
            e.Senders.Push(sender);
            this.ApplyChange(e);
        }

        private void OnMetaValuesChanged(object sender, CollectionChangeArgs e)
        {
            this.RaiseChanged(sender, "MetaValues", e.Element, e.Action);
        }

        private void OnValuesChanged(object sender, CollectionChangeArgs e)
        {
            this.RaiseChanged(sender, "Values", e.Element, e.Action);
        }

        private void OnClassesChanged(object sender, CollectionChangeArgs e)
        {
            this.RaiseChanged(sender, "Classes", e.Element, e.Action);
        }

        /// <summary>
        /// Resources are handled like limits: writability is checked and each added or removed
        /// resource is hooked or unhooked.
        /// </summary>
        private void OnResourcesChanged(object sender, CollectionChangeArgs e)
        {
            this.EnsureModifiable();
            this.RaiseChanged(sender, "Resources", e.Element, e.Action);
            this.SubscribeChildChanges(e);
        }

        /// <summary>
        /// Runs under the provider's lock. EndUse reports whether the last use was released. While
        /// the provider is shutting down, EndUse is called repeatedly until it reports release.
        /// Once released, the read-only flag and signature are cleared, each limit is disposed, the
        /// collection is emptied and finalization is suppressed.
        /// </summary>
        public override void Dispose()
        {
            lock (SecureLicenseProvider.SyncRoot)
            {
                bool released = this.limits.EndUse();
                if (!released && SecureLicenseProvider.IsShuttingDown)
                {
                    while (!released)
                    {
                        released = this.limits.EndUse();
                    }
                }
                if (released)
                {
                    this.isReadOnly = false;
                    this.signature = null;
                    foreach (Limit limit in this.limits)
                    {
                        limit.Dispose();
                    }
                    this.limits.Clear();
                    GC.SuppressFinalize(this);
                }
            }
            // The shutdown handlers are unhooked only while cleanupEnabled is false.
            if (!this.cleanupEnabled)
            {
                AppDomain.CurrentDomain.DomainUnload -= this.shutdownHandler;
                AppDomain.CurrentDomain.ProcessExit -= this.shutdownHandler;
                System.Windows.Forms.Application.ApplicationExit -= this.shutdownHandler;
            }
        }

        /// <summary>
        /// Unhooking from all three events first means that whichever event fires first stops the
        /// others from calling this again.
        /// </summary>
        private void OnShutdown(object sender, EventArgs e)
        {
            AppDomain.CurrentDomain.DomainUnload -= this.shutdownHandler;
            AppDomain.CurrentDomain.ProcessExit -= this.shutdownHandler;
            System.Windows.Forms.Application.ApplicationExit -= this.shutdownHandler;
            lock (SecureLicenseProvider.SyncRoot)
            {
                // Only a flush thread that is blocked (waiting, sleeping or joining) is aborted,
                // and this is done under the same lock FlushThreadProc takes.
                if (this.flushThread != null && this.flushThread.ThreadState == ThreadState.WaitSleepJoin)
                {
                    this.flushThread.Abort();
                }
            }
        }

        /// <summary>
        /// The setter passes allowEncrypted=true, so the key name can change while the values are
        /// still encrypted. It is an attribute outside Data and is exempt from the ciphertext
        /// reset.
        /// </summary>
        public string KeyName
        {
            get
            {
                return this.keyName;
            }
            set
            {
                this.EnsureWritable(true);
                if (this.keyName != value)
                {
                    this.keyName = value;
                    this.OnPropertyChanged("KeyName");
                }
            }
        }

        /// <summary>
        /// The setter has no writability check. Both "Signature" and "IsNew" are exempt names in
        /// ApplyChange, so signing does not invalidate the ciphertext. Dispose and a failed caller
        /// check in SessionValues set this back to null.
        /// </summary>
        public string Signature
        {
            get
            {
                return this.signature;
            }
            set
            {
                if (this.signature != value)
                {
                    this.signature = value;
                    this.OnPropertyChanged("Signature");
                    if (this.signature != null)
                    {
                        this.OnPropertyChanged("IsNew");
                    }
                }
            }
        }

        /// <summary>
        /// Only 3.0 passes the range check. For example, 3.1 exceeds MaximumVersion and throws
        /// E_InvalidVersion. The raised name is "Version", not the property name.
        /// </summary>
        public Version LicenseVersion
        {
            get
            {
                return this.version;
            }
            set
            {
                this.EnsureModifiable();
                if (value < MinimumVersion || value > MaximumVersion)
                {
                    throw new SecureLicenseException("E_InvalidVersion", new object[] { MaximumVersion });
                }
                if (this.version != value)
                {
                    this.version = value;
                    this.OnPropertyChanged("Version");
                }
            }
        }

        /// <summary>
        /// Comments are part of the encrypted block, so changing them needs a decrypted, writable
        /// license and invalidates the ciphertext.
        /// </summary>
        public string Comments
        {
            get
            {
                return this.comments;
            }
            set
            {
                this.EnsureModifiable();
                if (this.comments != value)
                {
                    this.comments = value;
                    this.OnPropertyChanged("Comments");
                }
            }
        }

        public LicenseFile SourceFile
        {
            get
            {
                return this.licenseFile;
            }
        }

        /// <summary>
        /// Name and Organization are entries in RegistrationInfo. That dictionary is written
        /// outside Data, so no decryption is needed to read or set them.
        /// </summary>
        public string Name
        {
            get
            {
                return this.RegistrationInfo["Name"];
            }
            set
            {
                this.RegistrationInfo["Name"] = value;
            }
        }

        public string Organization
        {
            get
            {
                return this.RegistrationInfo["Organization"];
            }
            set
            {
                this.RegistrationInfo["Organization"] = value;
            }
        }

        /// <summary>
        /// Null is rejected because Save writes the id as an attribute and SessionValues uses it as
        /// a cache key. A SessionValues table already bound keeps the entry of the old id.
        /// </summary>
        public string LicenseId
        {
            get
            {
                return this.licenseId;
            }
            set
            {
                this.EnsureModifiable();
                if (this.licenseId != value)
                {
                    if (value == null)
                    {
                        throw new ArgumentNullException("LicenseId", ResourceStrings.GetString("E_PropertyCannotBeNull", new object[] { "LicenseId" }));
                    }
                    this.licenseId = value;
                    this.OnPropertyChanged("LicenseId");
                }
            }
        }

        /// <summary>
        /// With a source file this returns the XML of the whole file. Otherwise it returns only
        /// this license's XML, serialized without a key.
        /// </summary>
        public override string LicenseKey
        {
            get
            {
                if (this.licenseFile == null)
                {
                    return this.SerializeXml();
                }
                return this.licenseFile.ToXmlString();
            }
        }

        /// <summary>
        /// Decrypts on demand through EnsureDecrypted and throws E_LicenseStillEncrypted when no
        /// key can be loaded. Classes, MetaValues, EditorState and RegistrationInfo need no
        /// decryption.
        /// </summary>
        public LimitCollection Limits
        {
            get
            {
                this.EnsureDecrypted();
                return this.limits;
            }
        }

        public StringCollection Classes
        {
            get
            {
                return this.classes;
            }
        }

        public LicenseValuesDictionary Values
        {
            get
            {
                this.EnsureDecrypted();
                return this.values;
            }
        }

        public LicenseValuesDictionary MetaValues
        {
            get
            {
                return this.metaValues;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public LicenseValuesDictionary EditorState
        {
            get
            {
                return this.editorState;
            }
        }

        public LicenseValuesDictionary RegistrationInfo
        {
            get
            {
                return this.registrationInfo;
            }
        }

        public LicenseResourceCollection Resources
        {
            get
            {
                this.EnsureDecrypted();
                return this.resources;
            }
        }

        /// <summary>
        /// The new address is checked by CodeCodec.ValidateAddress before it is stored. Save writes
        /// it through FormatSecureString and LoadProperties reads it back through
        /// UnformatSecureString.
        /// </summary>
        public string EulaAddress
        {
            get
            {
                return this.eulaAddress;
            }
            set
            {
                this.EnsureModifiable();
                if (this.eulaAddress != value)
                {
                    CodeCodec.ValidateAddress(value, true);
                    this.eulaAddress = value;
                    this.OnPropertyChanged("EulaAddress");
                }
            }
        }

        /// <summary>
        /// The change is raised under the name "Type", which is not an exempt name, so it clears
        /// the ciphertext.
        /// </summary>
        public string LicenseType
        {
            get
            {
                this.EnsureDecrypted();
                return this.type;
            }
            set
            {
                this.EnsureModifiable();
                if (this.type != value)
                {
                    this.type = value;
                    this.OnPropertyChanged("Type");
                }
            }
        }

        public AdminRequirement RequiredAdminOnFirstRun
        {
            get
            {
                return this.requiredAdmin;
            }
            set
            {
                this.EnsureModifiable();
                if (this.requiredAdmin != value)
                {
                    this.requiredAdmin = value;
                    this.OnPropertyChanged("RequiredAdminOnFirstRun");
                }
            }
        }

        public bool DemandAuthenticationForWeb
        {
            get
            {
                return this.demandAuthenticationForWeb;
            }
            set
            {
                this.EnsureModifiable();
                if (this.demandAuthenticationForWeb != value)
                {
                    this.demandAuthenticationForWeb = value;
                    this.OnPropertyChanged("DemandAuthenticationForWeb");
                }
            }
        }

        public bool DisallowImpersonationForWeb
        {
            get
            {
                return this.disallowImpersonationForWeb;
            }
            set
            {
                this.EnsureModifiable();
                if (this.disallowImpersonationForWeb != value)
                {
                    this.disallowImpersonationForWeb = value;
                    this.OnPropertyChanged("DisallowImpersonationForWeb");
                }
            }
        }

        /// <summary>
        /// Save writes this as its integer value, and only when it differs from Required.
        /// </summary>
        public SecureStorageRequirement FailOnNoSecureStorage
        {
            get
            {
                this.EnsureDecrypted();
                return this.secureStorageRequirement;
            }
            set
            {
                this.EnsureModifiable();
                if (this.secureStorageRequirement != value)
                {
                    this.secureStorageRequirement = value;
                    this.OnPropertyChanged("FailOnNoSecureStorage");
                }
            }
        }

        public SerialNumberInfo SerialNumber
        {
            get
            {
                this.EnsureDecrypted();
                return this.serialNumber;
            }
        }

        /// <summary>
        /// The setter writes straight to the serial number with no decryption or writability check
        /// here. The serial object's change event then reaches ApplyChange through
        /// OnSerialNumberChanged.
        /// </summary>
        public string SerialKey
        {
            get
            {
                this.EnsureDecrypted();
                return this.serialNumber.Text;
            }
            set
            {
                this.serialNumber.Text = value;
            }
        }

        /// <summary>
        /// When true, Validate requires a serial number and may look one up from the options or
        /// stored serial lists.
        /// </summary>
        public bool UnlockBySerial
        {
            get
            {
                this.EnsureDecrypted();
                return this.unlockBySerial;
            }
            set
            {
                this.EnsureModifiable();
                if (this.unlockBySerial != value)
                {
                    this.unlockBySerial = value;
                    this.OnPropertyChanged("UnlockBySerial");
                }
            }
        }

        public bool HardFailureIfFormShown
        {
            get
            {
                return this.hardFailureIfFormShown;
            }
            set
            {
                this.EnsureModifiable();
                if (this.hardFailureIfFormShown != value)
                {
                    this.hardFailureIfFormShown = value;
                    this.OnPropertyChanged("HardFailureIfFormShown");
                }
            }
        }

        /// <summary>
        /// True from the moment LoadFromReader reads a Data element until a key successfully
        /// decrypts it.
        /// </summary>
        public bool IsEncrypted
        {
            get
            {
                return this.valuesAreEncrypted;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public bool IsTemplate
        {
            get
            {
                return this.isTemplate;
            }
            set
            {
                this.EnsureModifiable();
                if (this.isTemplate != value)
                {
                    this.isTemplate = value;
                    this.OnPropertyChanged("IsTemplate");
                }
            }
        }

        /// <summary>
        /// Lazily binds this license to the shared entry for its id. The new entry's LastAccess is
        /// now, so it survives the purge below. For example, with a session timeout of 90 minutes,
        /// entries idle for more than 90 minutes are removed.
        /// </summary>
        public Hashtable SessionValues
        {
            get
            {
                if (this.cache == null)
                {
                    CacheEntry entry = sharedCache[this.licenseId] as CacheEntry;
                    if (entry == null)
                    {
                        entry = new CacheEntry();
                        sharedCache[this.licenseId] = entry;
                        // The purge runs only when adding a new entry pushes the table past 20
                        // entries. Keys are collected first because a Hashtable cannot be changed
                        // while it is being enumerated.
                        if (sharedCache.Count > 20)
                        {
                            int timeout = 60;
                            // Outside a web request HttpContext.Current or its session can be
                            // missing. The empty catch then keeps the 60-minute default, and a
                            // shorter session timeout also leaves 60.
                            try
                            {
                                if (ConfigValueParser.IsWeb && System.Web.HttpContext.Current.Session.Timeout > timeout)
                                {
                                    timeout = System.Web.HttpContext.Current.Session.Timeout;
                                }
                            }
                            catch
                            {
                            }
                            ArrayList expired = new ArrayList();
                            foreach (DictionaryEntry item in sharedCache)
                            {
                                if (((CacheEntry) item.Value).LastAccess.AddMinutes((double) timeout) < DateTime.UtcNow)
                                {
                                    expired.Add(item.Key);
                                }
                            }
                            foreach (object key in expired)
                            {
                                sharedCache.Remove(key);
                            }
                        }
                    }
                    this.cache = entry;
                }
                this.cache.LastAccess = DateTime.UtcNow;
                // When both ArgumentGuard checks fail, the signature is cleared and null is
                // returned instead of the table.
                if (!ArgumentGuard.VerifyType(typeof(Limit)) && !ArgumentGuard.VerifyCaller())
                {
                    this.signature = null;
                    return null;
                }
                return this.cache.Entries;
            }
        }

        /// <summary>
        /// True only when a file object is attached and the file it names exists.
        /// </summary>
        public bool HasLicenseFile
        {
            get
            {
                return (this.licenseFile != null) && this.licenseFile.Exists;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return this.isReadOnly;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public bool IsUnsigned
        {
            get
            {
                return (this.signature == null);
            }
        }

        /// <summary>
        /// Goes through Limits, so this decrypts first or throws if it cannot.
        /// </summary>
        public bool HasTrialLimit
        {
            get
            {
                return (this.Limits.FindByType(typeof(TrialLimit), true) != null);
            }
        }

        public bool HasUpgradeLimit
        {
            get
            {
                return (this.Limits.FindByType(typeof(UpgradeLimit), true) != null);
            }
        }

        /// <summary>
        /// A serial counts as custom when unlocking by serial is on and the entered text differs
        /// from the serial number's seed text.
        /// </summary>
        public bool HasCustomSerial
        {
            get
            {
                this.EnsureDecrypted();
                if (this.UnlockBySerial && (this.SerialKey != null))
                {
                    return (this.SerialKey != this.SerialNumber.Seed);
                }
                return false;
            }
        }

        public bool SerialChangedOnUnlock
        {
            get
            {
                // Both conditions are needed: a serial that changed on unlock but equals the seed
                // does not count.
                return (this.HasCustomSerial && this.serialChanged);
            }
        }

        /// <summary>
        /// Returns true as soon as any activation limit holds activation codes. It returns false
        /// when there is no activation limit or none has codes.
        /// </summary>
        public bool IsActivated
        {
            get
            {
                Limit[] activationLimits = this.Limits.FindAll(typeof(ActivationLimit), true);
                if (activationLimits == null || activationLimits.Length == 0)
                {
                    return false;
                }
                foreach (Limit limit in activationLimits)
                {
                    if (((ActivationLimit) limit).HasActivationCodes)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool HasActivationLimit
        {
            get
            {
                return (this.Limits.GetByType(typeof(ActivationLimit)) != null);
            }
        }

        public bool ShowAsTemplate
        {
            get
            {
                // The template flag also forces this on, so setting ShowAsTemplate false has no
                // effect on a template.
                return (this.showAsTemplate || this.isTemplate);
            }
            set
            {
                this.showAsTemplate = value;
            }
        }

        /// <summary>
        /// The flow is: decrypt, then settle the serial number, check that the licensed component
        /// is allowed, and validate the limits. An unsigned license, or one never made read-only,
        /// is Invalid whatever the limits say. isValidating makes every change during this method
        /// clear the ciphertext.
        /// </summary>
        internal ValidationResult Validate(SecureLicenseContext context)
        {
            this.EnsureDecrypted();
            this.isValidating = true;
            // The starting serial text and changed flag are captured so that failure paths can put
            // them back.
            string originalSerial = null;
            bool originalChanged = this.SerialNumber.HasBeenChanged;
            bool autoAssigned = false;
            ValidationResult result;
            try
            {
                if (this.limits.License == null)
                {
                    this.limits.License = this;
                }
                originalSerial = this.serialNumber.Text;
                if (this.unlockBySerial)
                {
                    // A search runs when a new serial is requested, when there is none, or when
                    // the current one is flagged as changed. Otherwise the existing serial is only
                    // re-checked.
                    if (context.Options.RequestNewSerial || this.serialNumber.Text == null || this.serialNumber.HasBeenChanged)
                    {
                        string found = null;
                        string[] candidates = context.Options.SerialNumbers;
                        if (candidates != null)
                        {
                            foreach (string candidate in candidates)
                            {
                                // The current text is skipped unless it is flagged as changed.
                                // Each CheckSerialNumber call overwrites the parsed seed and bits,
                                // even for candidates that fail.
                                if (candidate != null && (this.serialNumber.HasBeenChanged || candidate != this.serialNumber.Text))
                                {
                                    if (this.CheckSerialNumber(context, candidate) == ValidationResult.Valid)
                                    {
                                        found = candidate;
                                        autoAssigned = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (found == null)
                        {
                            // Falls back to serials stored under the licensed assembly's name,
                            // then under the provider's application name.
                            candidates = LicensePaths.GetSerialNumbers(context.LicensedType.Assembly.GetName().Name);
                            if (candidates == null && context.Provider.ApplicationName != null)
                            {
                                candidates = LicensePaths.GetSerialNumbers(context.Provider.ApplicationName);
                            }
                            if (candidates != null)
                            {
                                foreach (string candidate in candidates)
                                {
                                    if (candidate != null && (this.serialNumber.HasBeenChanged || candidate != this.serialNumber.Text))
                                    {
                                        if (this.CheckSerialNumber(context, candidate) == ValidationResult.Valid)
                                        {
                                            found = candidate;
                                            autoAssigned = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        if (found == null || found.Length == 0)
                        {
                            // If the last error recorded was already E_InvalidSerialNumber,
                            // Invalid is returned without a second, more generic error, so that
                            // message stays the one reported.
                            if (context.LastRecord == null || context.LastRecord.ResourceKey != "E_InvalidSerialNumber")
                            {
                                return context.ReportError(context.Options.RequestNewSerial ? "E_RequestingNewSerialNumber" : "E_MissingSerialNumber", this, null, ErrorSeverity.Low, new object[0]);
                            }
                            return ValidationResult.Invalid;
                        }
                        // found is set only together with autoAssigned=true, so an assigned serial
                        // is always flagged as changed here.
                        if (this.serialNumber.Text != found)
                        {
                            this.serialNumber.Text = found;
                            this.serialNumber.HasBeenChanged = autoAssigned;
                            this.serialChanged = true;
                        }
                    }
                    else
                    {
                        if (this.serialNumber.Text == null)
                        {
                            return context.ReportError("E_MissingSerialNumber", this, null, ErrorSeverity.Low, new object[0]);
                        }
                        // The existing serial is re-parsed, which refills the seed and feature
                        // bits that later checks and HasFeature read.
                        result = this.CheckSerialNumber(context, this.serialNumber.Text);
                        if (result != ValidationResult.Valid)
                        {
                            return result;
                        }
                    }
                }
                if (!this.IsComponentAllowed(context.LicensedType.FullName))
                {
                    return context.ReportWarning("E_NoComponentInLicense", this, new object[] { context.LicensedType });
                }
                result = this.limits.Validate(context);
                // A missing signature or a zero readOnlyTicks makes the result Invalid. Any
                // auto-assigned serial and its flag are restored first.
                if (this.signature == null || this.readOnlyTicks == 0L)
                {
                    if (this.serialNumber.Text != originalSerial)
                    {
                        this.serialNumber.Text = originalSerial;
                        this.serialNumber.HasBeenChanged = originalChanged;
                    }
                    return ValidationResult.Invalid;
                }
                // After a successful activation, every other license in the same file whose key
                // the context can load is deactivated without saving, and this license is marked
                // for re-encryption.
                if (context.Metadata["SuccessActivation"] != null && result == ValidationResult.Valid)
                {
                    foreach (SecureLicense license in this.SourceFile.Licenses)
                    {
                        if (context.LoadLicenseKey(license) && license != this)
                        {
                            license.Deactivate(false);
                        }
                    }
                    this.needsReEncrypt = true;
                }
                else if (result == ValidationResult.Invalid || result == ValidationResult.Canceled)
                {
                    // On Invalid or Canceled only the serial text is restored, not its changed
                    // flag.
                    if (this.serialNumber.Text != originalSerial)
                    {
                        this.serialNumber.Text = originalSerial;
                    }
                }
                return result;
            }
            finally
            {
                // Runs on every return path and on exceptions, so a failed validation does not
                // leave changes forced to clear the ciphertext.
                this.isValidating = false;
            }
        }

        /// <summary>
        /// Parsing writes the seed and feature bits straight into the fields. The seed must lie
        /// within range on the interval grid: with minimum 100, maximum 1000 and interval 10, seed
        /// 250 passes, 255 fails ((255-100)%10 is 5) and 1010 fails.
        /// </summary>
        private ValidationResult CheckSerialNumber(SecureLicenseContext context, string serial)
        {
            if (!context.TryParseSerial(serial, this.serialNumber, out this.serialNumber._seed, out this.localBits))
            {
                return context.ReportWarning("E_InvalidSerialNumber", this, new object[] { serial });
            }
            if (this.serialNumber._seed < this.serialNumber.MinimumSeed
                || this.serialNumber._seed > this.serialNumber.MaximumSeed
                || (this.serialNumber._seed - this.serialNumber.MinimumSeed) % this.serialNumber.SeedInterval != 0)
            {
                return context.ReportWarning("E_InvalidSerialNumber", this, new object[] { serial });
            }
            byte[] bits = this.localBits;
            if (bits != null)
            {
                // Bits after byte 0 are read as four-byte groups. In a nonzero group, the top five
                // bits of the fourth byte give a limit ordinal; for example 40 >> 3 = 5 selects
                // ordinal 5. That limit must be IExtendableLimit and must accept the extension
                // from this serial.
                for (int index = 1; index < bits.Length; index += 4)
                {
                    if (bits[index] != 0 || bits[index + 1] != 0 || bits[index + 2] != 0 || bits[index + 3] != 0)
                    {
                        Limit limit = this.Limits.FindByOrdinal(bits[index + 3] >> 3);
                        if (!(limit is IExtendableLimit))
                        {
                            return context.ReportWarning("E_CouldNotInitializeFromSerialNumber", this, new object[0]);
                        }
                        if (!((IExtendableLimit) limit).ExtendFromSerial(context, serial, index))
                        {
                            return context.ReportWarning("E_CouldNotInitializeFromSerialNumber", this, new object[0]);
                        }
                    }
                }
            }
            // This only marks that a different serial was checked. The caller decides whether to
            // store it.
            if (serial != this.serialNumber.Text)
            {
                this.serialChanged = true;
            }
            return ValidationResult.Valid;
        }

        /// <summary>
        /// Returns false when unlocking by serial is off or the input is blank. Re-entering the
        /// current serial only re-parses it into local variables, leaving state unchanged. Any
        /// other serial is fully checked and stored only when valid.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public bool TrySetSerialNumber(SecureLicenseContext context, string serial)
        {
            this.EnsureDecrypted();
            if (!this.unlockBySerial)
            {
                return false;
            }
            if (serial == null || serial.Trim().Length == 0)
            {
                return false;
            }
            if (serial == this.serialNumber.Text)
            {
                int seed;
                byte[] bits;
                return context.TryParseSerial(serial, this.serialNumber, out seed, out bits);
            }
            if (this.CheckSerialNumber(context, serial) == ValidationResult.Valid)
            {
                this.serialNumber.Text = serial;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the serial when unlocking by serial and refreshes each activation limit's key
        /// list. It then applies the same deactivation to a fresh copy of this license loaded from
        /// the file on disk and matched by licenseId. It reads SourceFile directly, so the license
        /// is expected to belong to a LicenseFile.
        /// </summary>
        public void Deactivate(bool saveFile)
        {
            if (this.UnlockBySerial)
            {
                this.SerialKey = null;
            }
            Limit[] activationLimits = this.Limits.FindAll(typeof(ActivationLimit), true);
            if (activationLimits != null)
            {
                foreach (Limit limit in activationLimits)
                {
                    ((ActivationLimit) limit).RefreshKeyList();
                }
            }
            if (this.SourceFile.FilePath != null && File.Exists(this.SourceFile.FilePath))
            {
                LicenseFile file = new LicenseFile(this.SourceFile.FilePath, false);
                SecureLicense copy = file.Licenses.GetById(this.licenseId);
                if (copy != null)
                {
                    copy.Deactivate(saveFile);
                }
            }
            // Saving writes the whole source file back with the default signer options.
            if (saveFile)
            {
                this.SourceFile.Save(this.SourceFile.Location, true, LicenseSigner.Default, true);
            }
        }

        /// <summary>
        /// Reads one License element. The root attributes come first, then child elements until an
        /// end tag or the next License start. A Data element is kept as ciphertext and decrypted
        /// only when a key is given. Any unexpected exception is wrapped as E_InvalidLicenseFile
        /// with the original as the inner exception.
        /// </summary>
        internal void LoadFromReader(XmlReader reader, byte[] key)
        {
            ArgumentGuard.CheckNotNull(reader, "reader");
            this.EnsureModifiable();
            try
            {
                reader.MoveToContent();
                string text = reader.GetAttribute("version");
                if (text == null)
                {
                    throw new SecureLicenseException("E_InvalidVersion");
                }
                // A malformed version string makes the Version constructor throw, and the catch
                // below reports that as an invalid license file.
                this.version = new Version(text);
                if (this.version < MinimumVersion)
                {
                    throw new SecureLicenseException("E_InvalidVersion");
                }
                this.signature = reader.GetAttribute("signature");
                this.keyName = reader.GetAttribute("keyName");
                this.licenseId = reader.GetAttribute("licenseId");
                reader.Read();
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    reader.MoveToContent();
                    // The enclosing end tag is consumed and the loop stops.
                    if (!reader.IsStartElement())
                    {
                        reader.Read();
                        break;
                    }
                    switch (reader.Name)
                    {
                        case "Data":
                            this.encryptedData = reader.ReadElementString();
                            this.valuesAreEncrypted = true;
                            if (key == null)
                            {
                                reader.Read();
                                break;
                            }
                            // DecryptData returns null when the header check fails. The license
                            // then stays encrypted without an error, while a key that decrypts
                            // correctly but yields unreadable properties throws.
                            XmlReader decrypted = this.DecryptData(key);
                            if (decrypted != null)
                            {
                                this.valuesAreEncrypted = false;
                                if (!this.LoadProperties(decrypted))
                                {
                                    throw new SecureLicenseException("E_InvalidLicenseFile", null, ErrorSeverity.Normal, new object[0]);
                                }
                                decrypted.Close();
                            }
                            break;
                        case "Class":
                            text = reader.GetAttribute("name");
                            if (text != null && text.Length > 0)
                            {
                                this.classes.AddItem(text);
                            }
                            reader.Skip();
                            break;
                        case "MetaValues":
                            this.metaValues.ReadXml(reader);
                            break;
                        case "EditorState":
                            this.editorState.ReadXml(reader);
                            break;
                        case "RegistrationInfo":
                            this.registrationInfo.ReadXml(reader);
                            break;
                        // A start tag named License belongs to the next license in the file. The
                        // method returns without consuming it, so the caller can read that license
                        // next.
                        case "License":
                            this.needsReEncrypt = false;
                            return;
                        default:
                            // Any other element is taken as the start of unencrypted properties.
                            // They are loaded from here, and the method returns, ending this
                            // license.
                            this.valuesAreEncrypted = false;
                            this.needsReEncrypt = false;
                            if (this.LoadProperties(reader))
                            {
                                return;
                            }
                            throw new SecureLicenseException("E_InvalidLicenseFile", null, ErrorSeverity.Normal, new object[0]);
                    }
                }
                this.needsReEncrypt = false;
            }
            catch (Exception exception)
            {
                SecureLicenseException licenseException = exception as SecureLicenseException;
                if (licenseException != null && licenseException.ResourceKey == "E_InvalidLicenseFile")
                {
                    throw;
                }
                throw new SecureLicenseException("E_InvalidLicenseFile", exception, ErrorSeverity.Normal, new object[0]);
            }
        }

        /// <summary>
        /// Layout after base64 decoding and the same CodeCodec.Scramble call that Save applies
        /// after encrypting: byte 0 is a marker, bytes 1 to 16 are the IV, and the rest is
        /// ciphertext. For example, 129 bytes yield 112 bytes of ciphertext, which is seven AES
        /// blocks.
        /// </summary>
        private XmlReader DecryptData(byte[] key)
        {
            if (key == null)
            {
                return null;
            }
            byte[] data = Convert.FromBase64String(this.encryptedData);
            CodeCodec.Scramble(data);
            byte[] iv = new byte[16];
            Buffer.BlockCopy(data, 1, iv, 0, 16);
            using (Rijndael rijndael = new RijndaelManaged())
            {
                rijndael.IV = iv;
                rijndael.Key = key;
                // A wrong key usually fails here with a CryptographicException from padding
                // removal. LicenseManagerState catches that, while the header check below catches
                // other mismatches.
                data = rijndael.CreateDecryptor().TransformFinalBlock(data, 17, data.Length - 16 - 1);
            }
            // The header is compared only when the plaintext is longer than the header.
            if (data.Length > encryptedHeader.Length)
            {
                for (int i = 0; i < encryptedHeader.Length; i++)
                {
                    if (data[i] != encryptedHeader[i])
                    {
                        return null;
                    }
                }
            }
            XmlTextReader reader = new XmlTextReader(new MemoryStream(data, 0, data.Length, false, false));
            // With no XmlResolver, external references are not fetched. After MoveToContent and
            // Read, the reader sits just inside the root element, so LoadProperties sees its
            // children.
            reader.XmlResolver = null;
            reader.MoveToContent();
            reader.Read();
            return reader;
        }

        /// <summary>
        /// Resets the encrypted-block fields first, so anything missing from the XML falls back to
        /// its default rather than keeping earlier values. It returns false when a SerialNumber or
        /// Limit element cannot be read, and true otherwise.
        /// </summary>
        private bool LoadProperties(XmlReader reader)
        {
            this.values.Reset();
            this.serialNumber.Reset();
            this.limits.Clear();
            this.eulaAddress = null;
            this.type = null;
            this.comments = null;
            this.requiredAdmin = AdminRequirement.None;
            this.demandAuthenticationForWeb = true;
            this.secureStorageRequirement = SecureStorageRequirement.Required;
            this.isTemplate = false;
            this.unlockBySerial = false;
            reader.MoveToContent();
            string text;
            // The starting depth marks the enclosing element. When an end tag brings the reader
            // back to that depth or above, the block has ended and the loop stops.
            int depth = reader.Depth;
            while (!reader.EOF)
            {
                reader.MoveToContent();
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "SerialNumber":
                            if (!this.serialNumber.ReadXml(reader))
                            {
                                return false;
                            }
                            break;
                        case "Properties":
                            this.eulaAddress = ConfigValueParser.UnformatSecureString(reader.GetAttribute("eulaAddress"));
                            this.type = reader.GetAttribute("type");
                            text = reader.GetAttribute("requireAdmin");
                            if (text != null)
                            {
                                // The attribute is translated by friendly name, while Save writes
                                // the integer value.
                                this.requiredAdmin = (AdminRequirement) ConfigValueParser.TranslateFriendlyNameToEnum(text);
                            }
                            // These flags default to true: only the exact text "false" turns them
                            // off, so a missing attribute gives true. canUnlock and isTemplate
                            // work the other way and need exactly "true".
                            this.demandAuthenticationForWeb = reader.GetAttribute("demandCredentials") != "false";
                            this.disallowImpersonationForWeb = reader.GetAttribute("disallowImpersonation") != "false";
                            text = reader.GetAttribute("secureStorageRequirement");
                            if (text != null)
                            {
                                this.secureStorageRequirement = (SecureStorageRequirement) ConfigValueParser.TranslateFriendlyNameToEnum(text);
                            }
                            this.unlockBySerial = reader.GetAttribute("canUnlock") == "true";
                            this.isTemplate = reader.GetAttribute("isTemplate") == "true";
                            this.hardFailureIfFormShown = reader.GetAttribute("hardFailureIfFormShown") != "false";
                            reader.Skip();
                            break;
                        case "Class":
                            text = reader.GetAttribute("name");
                            if (text != null && text.Length > 0)
                            {
                                this.classes.AddItem(text);
                            }
                            reader.Skip();
                            break;
                        case "Comments":
                            this.comments = reader.ReadElementString();
                            break;
                        case "Values":
                            this.values.ReadXml(reader);
                            break;
                        case "EditorState":
                            this.editorState.ReadXml(reader);
                            break;
                        case "MetaValues":
                            this.metaValues.ReadXml(reader);
                            break;
                        case "RegistrationInfo":
                            this.registrationInfo.ReadXml(reader);
                            break;
                        case "Resources":
                            this.resources.ReadXml(reader);
                            break;
                        case "Limit":
                            Limit limit = Limit.CreateFromXml(reader, this);
                            if (limit == null)
                            {
                                return false;
                            }
                            this.limits.AddLimit(limit);
                            break;
                        default:
                            // An unknown element is entered rather than skipped, so its children
                            // are examined by the same switch.
                            reader.Read();
                            break;
                    }
                }
                else
                {
                    reader.Read();
                    if (reader.Depth <= depth)
                    {
                        break;
                    }
                }
            }
            this.needsReEncrypt = false;
            return true;
        }

        /// <summary>
        /// Non-throwing form: cryptographic failures return false.
        /// </summary>
        public bool DecryptAndLoad(byte[] key)
        {
            return this.LicenseManagerState(key, false);
        }

        /// <summary>
        /// With a null key this only reports whether the values are already decrypted. Decrypted
        /// values return true without using the key, and missing ciphertext or a header mismatch
        /// returns false. A CryptographicException is rethrown only when throwOnError is set.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LicenseManagerState(byte[] key, bool throwOnError)
        {
            if (key == null)
            {
                return !this.valuesAreEncrypted;
            }
            if (!this.valuesAreEncrypted)
            {
                return true;
            }
            try
            {
                if (this.encryptedData == null)
                {
                    return false;
                }
                XmlReader reader = this.DecryptData(key);
                if (reader == null)
                {
                    return false;
                }
                // The checks are suppressed so that loading bypasses read-only and encryption
                // guards and does not clear the ciphertext being decrypted.
                this.suppressChecks = true;
                try
                {
                    if (this.LoadProperties(reader))
                    {
                        this.valuesAreEncrypted = false;
                        return true;
                    }
                }
                finally
                {
                    this.suppressChecks = false;
                }
                return false;
            }
            catch (CryptographicException)
            {
                if (throwOnError)
                {
                    throw;
                }
                return false;
            }
        }

        /// <summary>
        /// There are three output shapes. Still-encrypted values are written as the cached Data
        /// element. Decrypted values with Default options and a key are buffered in a Root
        /// document, encrypted when needed and written as Data. Otherwise the properties go in
        /// plain XML, unless cached ciphertext exists and no key was given. Options other than
        /// Default leave out the key name, signature and the meta, registration and editor
        /// dictionaries.
        /// </summary>
        public bool Save(XmlWriter writer, LicenseSigner options, byte[] key)
        {
            ArgumentGuard.CheckNotNull(writer, "writer");
            // For options other than Default, encrypted values are decrypted first when a key is
            // given, so the properties can be written out.
            if (options != LicenseSigner.Default && this.valuesAreEncrypted && key != null)
            {
                this.DecryptAndLoad(key);
            }
            writer.WriteStartElement("License");
            writer.WriteAttributeString("version", this.version.ToString());
            if (options == LicenseSigner.Default && this.keyName != null && this.keyName.Length > 0)
            {
                writer.WriteAttributeString("keyName", this.keyName);
            }
            // LoadFromReader can leave the id null when the attribute is absent, so a new one is
            // generated before writing.
            if (this.licenseId == null)
            {
                this.licenseId = Guid.NewGuid().ToString("N");
            }
            writer.WriteAttributeString("licenseId", this.licenseId);
            if (options == LicenseSigner.Default && this.signature != null)
            {
                writer.WriteAttributeString("signature", this.signature);
            }
            if (!this.valuesAreEncrypted)
            {
                XmlWriter target;
                StringWriter buffer = null;
                // Buffering into a separate writer lets the properties be encrypted as one
                // document before anything reaches the output.
                if (options == LicenseSigner.Default && key != null)
                {
                    buffer = new StringWriter();
                    XmlTextWriter bufferWriter = new XmlTextWriter(buffer);
                    bufferWriter.Formatting = Formatting.Indented;
                    bufferWriter.Indentation = 1;
                    bufferWriter.IndentChar = '\t';
                    target = bufferWriter;
                    target.WriteStartElement("Root");
                }
                else
                {
                    target = writer;
                }
                // Without a key but with cached ciphertext, the ciphertext is written as it
                // stands, so an unchanged license keeps its protected block.
                if (this.encryptedData != null && key == null)
                {
                    writer.WriteStartElement("Data");
                    writer.WriteString(this.encryptedData);
                    writer.WriteEndElement();
                }
                else
                {
                    target.WriteStartElement("Properties");
                    if (this.isTemplate)
                    {
                        target.WriteAttributeString("isTemplate", "true");
                    }
                    if (this.unlockBySerial)
                    {
                        target.WriteAttributeString("canUnlock", "true");
                    }
                    if (this.type != null && this.type.Length > 0)
                    {
                        target.WriteAttributeString("type", this.type);
                    }
                    if (!this.hardFailureIfFormShown)
                    {
                        target.WriteAttributeString("hardFailureIfFormShown", "false");
                    }
                    if (this.eulaAddress != null)
                    {
                        target.WriteAttributeString("eulaAddress", ConfigValueParser.FormatSecureString(this.eulaAddress));
                    }
                    if (this.requiredAdmin != AdminRequirement.None)
                    {
                        target.WriteAttributeString("requireAdmin", ((int) this.requiredAdmin).ToString());
                    }
                    if (!this.demandAuthenticationForWeb)
                    {
                        target.WriteAttributeString("demandCredentials", "false");
                    }
                    if (!this.disallowImpersonationForWeb)
                    {
                        target.WriteAttributeString("disallowImpersonation", "false");
                    }
                    if (this.secureStorageRequirement != SecureStorageRequirement.Required)
                    {
                        target.WriteAttributeString("secureStorageRequirement", ((int) this.secureStorageRequirement).ToString());
                    }
                    target.WriteEndElement();
                    this.serialNumber.WriteXml(target, options);
                    foreach (Limit limit in this.limits)
                    {
                        // A limit that cannot write itself makes Save return false immediately,
                        // without writing the remaining content.
                        if (!limit.WriteXml(target, options))
                        {
                            return false;
                        }
                    }
                    this.values.WriteXml(target, "Values");
                    if (this.comments != null && this.comments.Length > 0)
                    {
                        target.WriteStartElement("Comments");
                        target.WriteCData(this.comments);
                        target.WriteEndElement();
                    }
                    this.resources.WriteXml(target, options);
                    // Reached only on the buffered path, where a key was given.
                    if (writer != target)
                    {
                        target.WriteEndElement();
                        if (this.needsReEncrypt && key == null)
                        {
                            throw new SecureLicenseException("E_CannotSaveEncryptedWithoutKey");
                        }
                        string xml = buffer.ToString();
                        // Cached ciphertext is reused when nothing changed. This keeps the output
                        // stable, because the random IV would otherwise change the bytes on every
                        // save.
                        if (this.needsReEncrypt || this.encryptedData == null)
                        {
                            if (key != null)
                            {
                                // Output layout: a 0xff marker, the 16-byte IV, then the
                                // ciphertext, scrambled together. For example, 100 bytes of UTF-8
                                // pad to 112 bytes of ciphertext, giving 1+16+112 = 129 bytes.
                                byte[] bytes = Encoding.UTF8.GetBytes(xml);
                                using (Rijndael rijndael = new RijndaelManaged())
                                {
                                    rijndael.Key = key;
                                    rijndael.GenerateIV();
                                    using (MemoryStream stream = new MemoryStream())
                                    {
                                        bytes = rijndael.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length);
                                        byte[] iv = rijndael.IV;
                                        rijndael.Clear();
                                        stream.WriteByte(0xff);
                                        stream.Write(iv, 0, iv.Length);
                                        stream.Write(bytes, 0, bytes.Length);
                                        bytes = stream.ToArray();
                                        CodeCodec.Scramble(bytes);
                                    }
                                }
                                string text = Convert.ToBase64String(bytes);
                                StringBuilder builder = new StringBuilder(text.Length);
                                // The base64 text is split into 80-character lines, each preceded
                                // by a newline and three tabs, and ends with a newline and two
                                // tabs to match the file's indentation. For example, 129 bytes
                                // give 172 characters, split into lines of 80, 80 and 12.
                                for (int i = 0; i < text.Length; i += 80)
                                {
                                    builder.Append("\r\n\t\t\t");
                                    builder.Append(text, i, Math.Min(text.Length - i, 80));
                                }
                                builder.Append("\r\n\t\t");
                                this.encryptedData = builder.ToString();
                                this.needsReEncrypt = false;
                            }
                        }
                        writer.WriteStartElement("Data");
                        writer.WriteString(this.encryptedData);
                        writer.WriteEndElement();
                    }
                }
            }
            else
            {
                writer.WriteStartElement("Data");
                writer.WriteString(this.encryptedData);
                writer.WriteEndElement();
            }
            // Class names are written outside Data with every option, so the allowed components
            // can be read without a key.
            foreach (string name in this.classes)
            {
                writer.WriteStartElement("Class");
                writer.WriteAttributeString("name", name);
                writer.WriteEndElement();
            }
            if (options == LicenseSigner.Default)
            {
                this.metaValues.WriteXml(writer, "MetaValues");
                this.registrationInfo.WriteXml(writer, "RegistrationInfo");
                this.editorState.WriteXml(writer, "EditorState");
            }
            writer.WriteEndElement();
            // If the license is still flagged after writing (for example, plain output without a
            // key), the cached ciphertext is dropped so it is not reused later. The flag is kept
            // only for Partial output.
            if (this.needsReEncrypt)
            {
                this.encryptedData = null;
            }
            if (options != LicenseSigner.Partial)
            {
                this.needsReEncrypt = false;
            }
            return true;
        }

        /// <summary>
        /// Parses the string as an element fragment without a key, so any Data element stays
        /// encrypted until DecryptAndLoad is called.
        /// </summary>
        public void LoadFromString(string xml)
        {
            XmlTextReader reader = new XmlTextReader(xml, XmlNodeType.Element, null);
            reader.XmlResolver = null;
            this.LoadFromReader(reader, null);
            reader.Close();
        }

        /// <summary>
        /// Writes with tab indentation and Default options, so the key name, signature and meta
        /// dictionaries are included.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string SerializeXmlEncrypted(byte[] key)
        {
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(stringWriter);
            writer.Formatting = Formatting.Indented;
            writer.IndentChar = '\t';
            writer.Indentation = 1;
            this.Save(writer, LicenseSigner.Default, key);
            writer.Close();
            return stringWriter.ToString();
        }

        public string SerializeXml()
        {
            return this.SerializeXmlEncrypted(null);
        }

        /// <summary>
        /// Shows the type, or the id when the type is blank. For example, type "Trial" still
        /// encrypted gives "Trial (Still Encrypted)". When decrypted, the serial text (or, failing
        /// that, the seed) follows in parentheses, as in "Trial (seedtext)".
        /// </summary>
        public override string ToString()
        {
            string name = (this.type == null || this.type.Trim().Length == 0) ? this.licenseId : this.type;
            if (this.valuesAreEncrypted)
            {
                return string.Format("{0} (Still Encrypted)", name);
            }
            string serial = (this.SerialKey != null) ? this.SerialKey : this.SerialNumber.Seed;
            if (serial == null)
            {
                return name;
            }
            return string.Format("{0} ({1})", name, serial);
        }

        /// <summary>
        /// The tick stamp set here is what lets Validate return something other than Invalid.
        /// Classes, values, resources, the serial, the file, the limit collection and each limit
        /// are frozen. MetaValues, RegistrationInfo and EditorState are left writable.
        /// </summary>
        void IChange.MakeReadOnly()
        {
            this.isReadOnly = true;
            this.readOnlyTicks = DateTime.Now.Ticks;
            this.classes.MakeReadOnly();
            ((IChange) this.values).MakeReadOnly();
            this.resources.MakeReadOnly();
            ((IChange) this.serialNumber).MakeReadOnly();
            if (this.licenseFile != null)
            {
                this.licenseFile.MakeReadOnly();
            }
            this.limits.MakeReadOnly();
            foreach (Limit limit in this.limits)
            {
                limit.MakeReadOnly();
            }
        }

        /// <summary>
        /// The checks are skipped while decrypted data is loading. A read-only license throws, and
        /// encrypted values throw unless allowEncrypted is set. Passing marks the license for
        /// re-encryption, even when the setter then finds the value unchanged.
        /// </summary>
        internal void EnsureWritable(bool allowEncrypted)
        {
            if (this.suppressChecks)
            {
                return;
            }
            if (this.isReadOnly)
            {
                throw new SecureLicenseException("E_LicenseReadOnly");
            }
            if (this.valuesAreEncrypted && !allowEncrypted)
            {
                throw new SecureLicenseException("E_LicenseStillEncrypted");
            }
            this.needsReEncrypt = true;
        }

        internal void EnsureModifiable()
        {
            this.EnsureWritable(false);
        }

        /// <summary>
        /// Asks the active provider context, if any, to load the key, and ignores any error it
        /// raises. It throws only when the values are still encrypted afterwards.
        /// </summary>
        private void EnsureDecrypted()
        {
            if (this.valuesAreEncrypted)
            {
                try
                {
                    if (SecureLicenseProvider.ActiveContext != null)
                    {
                        SecureLicenseProvider.ActiveContext.LoadLicenseKey(this);
                    }
                }
                catch (Exception)
                {
                }
                if (this.valuesAreEncrypted)
                {
                    throw new SecureLicenseException("E_LicenseStillEncrypted");
                }
            }
        }

        /// <summary>
        /// Starts a thread only when cleanup is enabled and none is running.
        /// </summary>
        public void StartCleanupThread()
        {
            if (this.cleanupEnabled && this.flushThread == null)
            {
                this.flushThread = new Thread(new ThreadStart(this.FlushThreadProc));
                this.flushThread.Start();
            }
        }

        /// <summary>
        /// Clears the field under the provider lock, so StartCleanupThread can start another
        /// thread.
        /// </summary>
        private void FlushThreadProc()
        {
            lock (SecureLicenseProvider.SyncRoot)
            {
                this.flushThread = null;
            }
        }

        /// <summary>
        /// The attached file is flushed when this license needs re-encryption or the flush is
        /// forced. licenseFile must be set.
        /// </summary>
        internal void FlushLicenseFile(SecureLicenseContext context, bool force)
        {
            if (this.needsReEncrypt || force)
            {
                this.licenseFile.Flush(context, true);
            }
        }

        /// <summary>
        /// Clears the assembly cache held by ArgumentGuard, then empties this license's shared
        /// session table.
        /// </summary>
        internal void ResetCache()
        {
            ArgumentGuard.ClearAssemblyCache(typeof(SecureLicense).Assembly);
            this.SessionValues.Clear();
        }

        /// <summary>
        /// Looks up the limit by key and returns null when it is missing or not a TimeLimit.
        /// </summary>
        public ExpiryWatcher GetTimeLimitRemaining(string key)
        {
            TimeLimit limit = this.Limits.GetByKey(key) as TimeLimit;
            if (limit == null)
            {
                return null;
            }
            return limit.GetExpiryWatcher();
        }

        /// <summary>
        /// Uses the first TimeLimit found by type, and null when there is none.
        /// </summary>
        public ExpiryWatcher GetTimeRemaining()
        {
            TimeLimit limit = this.Limits.FindByType(typeof(TimeLimit), true) as TimeLimit;
            if (limit == null)
            {
                return null;
            }
            return limit.GetExpiryWatcher();
        }

        /// <summary>
        /// Looks up the limit by key and returns null when it is missing or not a UseLimit.
        /// </summary>
        public UseRemaining GetUsesRemaining(string key)
        {
            UseLimit limit = this.Limits.GetByKey(key) as UseLimit;
            if (limit == null)
            {
                return null;
            }
            return limit.GetUseRemaining();
        }

        public UseRemaining GetUsesRemainingAny()
        {
            UseLimit limit = this.Limits.FindByType(typeof(UseLimit), true) as UseLimit;
            if (limit == null)
            {
                return null;
            }
            return limit.GetUseRemaining();
        }

        /// <summary>
        /// The element must implement IChange for Add and Remove, and other actions are ignored.
        /// Reusing one delegate instance is what lets the unsubscribe match the earlier subscribe.
        /// </summary>
        public void SubscribeChildChanges(CollectionChangeArgs args)
        {
            IChange child = args.Element as IChange;
            if (args.Action == CollectionChangeAction.Add)
            {
                if (this.childChangedHandler == null)
                {
                    this.childChangedHandler = new ChangeHandler(this.OnChildChanged);
                }
                child.Changed += this.childChangedHandler;
            }
            else if (args.Action == CollectionChangeAction.Remove)
            {
                child.Changed -= this.childChangedHandler;
            }
        }

        /// <summary>
        /// Needs a serial that has been parsed into bits. Every bit of the feature mask must be set
        /// in byte 0: for mask 5, 0x07 gives true and 0x04 gives false.
        /// </summary>
        public bool HasFeature(LicenseFeature2 feature)
        {
            this.EnsureDecrypted();
            if (this.serialNumber.Text == null || this.localBits == null)
            {
                return false;
            }
            return (this.localBits[0] & (int) feature) == (int) feature;
        }

        /// <summary>
        /// A name's position in FeatureNames becomes its bit: index 2 gives mask 4. An unknown name
        /// returns false, and so does index 8 or above, because 1&lt;&lt;8 lies outside byte 0.
        /// </summary>
        public bool HasFeatureNamed(string name)
        {
            this.EnsureDecrypted();
            int index = this.serialNumber.FeatureNames.IndexOfName(name);
            if (index == -1)
            {
                return false;
            }
            return this.HasFeature((LicenseFeature2) (1 << index));
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Stream OpenLicenseStream(ref string path)
        {
            return ConfigValueParser.OpenStream(ref path, null);
        }

        /// <summary>
        /// An empty class list or a "*" entry allows every component. Otherwise the full type name
        /// must be in the list.
        /// </summary>
        public bool IsComponentAllowed(string name)
        {
            if (this.classes.Count == 0 || this.classes.ContainsItem("*"))
            {
                return true;
            }
            return this.classes.ContainsItem(name);
        }

        /// <summary>
        /// No key is passed, so the protected part is stored as cached ciphertext or as plain
        /// properties, depending on the current state.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("SecureLicense", this.SerializeXml());
        }

        /// <summary>
        /// Field initializers still run, then the license is rebuilt from the stored XML. Unlike
        /// the public constructor, no shutdown handlers are registered.
        /// </summary>
        private SecureLicense(SerializationInfo info, StreamingContext context)
        {
            this.Initialize();
            this.LoadFromString(info.GetValue("SecureLicense", typeof(string)) as string);
        }

        /// <summary>
        /// One shared session table plus its last access time in UTC. SessionValues purges entries
        /// by that time once sharedCache holds more than 20 entries.
        /// </summary>
        private sealed class CacheEntry
        {
            public Hashtable Entries = new Hashtable();
            public DateTime LastAccess = DateTime.UtcNow;
        }
    }
}
