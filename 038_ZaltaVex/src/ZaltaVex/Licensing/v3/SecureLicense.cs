/*
 * Holds one license: its limits, values, registration data, serial-number data and runtime
 * options, and reads and writes them as XML. The protected part can be Rijndael-encrypted into a
 * base64 Data element. Changes from the child collections, limits and serial info all pass through
 * OnChanged, which marks the license dirty and drops the cached cipher text so that the next
 * WriteToXml with a key encrypts again. Getters of protected members call EnsureDecrypted and
 * setters call EnsureWritable, so the license must be decrypted and not yet made read-only before
 * it is edited. Validate applies serial numbers from the request or the configuration, checks the
 * class list, and then hands off to the limit collection.
 */
using AdminRunResult = ZaltaVex.Licensing.v3.ImpersonationGuard;
using UseLimitInfo = ZaltaVex.Licensing.v3.UseMonitor;
using ExtensionForm = ZaltaVex.Licensing.v3.AsyncValidationRequest;
using LicenseContext = ZaltaVex.Licensing.v3.SecureLicenseContext;
using ExpirationHandler = ZaltaVex.Licensing.v3.CollectionEventHandler;
using ActivationHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using ActivationEventArgs = ZaltaVex.Licensing.v3.ChangeEventArgs;
using ChangedEventArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using LicenseValidator = ZaltaVex.Licensing.v3.SecureLicenseManager;
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// A license with its limits, values and serial number information.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    public sealed partial class SecureLicense : License, IChange, ISerializable
    {
        #region Fields
        private const int IvLength = 16;

        /// <summary>
        /// The Version setter and ReadFromXml check against these bounds. Both MinVersion and
        /// CurrentVersion are 3.0, so the setter accepts only that exact version.
        /// </summary>
        internal static readonly Version MinVersion = new Version(3, 0);
        internal static readonly Version[] supportedVersions = new Version[] { MinVersion };
        public static readonly Version CurrentVersion = MinVersion;

        /// <summary>
        /// Static table keyed by licenseId and shared by every instance in the AppDomain. The
        /// RuntimeState getter fills it and prunes stale entries once it holds more than 20.
        /// </summary>
        private static Hashtable runtimeStates = new Hashtable();
        /// <summary>
        /// DecryptData compares these bytes with the start of the decrypted plain text. If they
        /// differ, DecryptData returns null instead of a reader.
        /// </summary>
        private static readonly byte[] rootPrefix = new byte[] { 60, 82, 111, 111, 116, 62 };
        /// <summary>
        /// Static table keyed by licenseId, read and written only through GetSharedState.
        /// </summary>
        private static Hashtable sharedStates = new Hashtable();

        /// <summary>
        /// Base64 cipher text of the Data element, as read or as last produced by WriteToXml. It is
        /// set to null whenever a protected property changes, which forces re-encryption on the
        /// next keyed save.
        /// </summary>
        private string encryptedData;
        /// <summary>
        /// While this list holds any entry, OnChanged treats every change as dirty, including the
        /// ones it normally ignores.
        /// </summary>
        internal ArrayList _pendingContexts;
        /// <summary>
        /// Filled by context.CheckSerialNumber in ApplySerialNumber. Byte 0 holds the flag bits
        /// read by HasFlag, and the 4-byte groups from index 1 drive limit initialization.
        /// </summary>
        private byte[] serialData;
        /// <summary>
        /// When set, Dispose keeps the shutdown handlers attached and Flush may start the
        /// keep-alive thread.
        /// </summary>
        internal bool _isCached;
        internal bool loading;
        /// <summary>
        /// Subscribers of IChange.Changed. Adding and removing happen under lock(this); the raise
        /// paths read the field without the lock.
        /// </summary>
        private ActivationHandler changed;
        /// <summary>
        /// Created lazily once so that AttachChangeBubbler can remove the same delegate instance it
        /// added.
        /// </summary>
        private ActivationHandler childChangedHandler;
        /// <summary>
        /// Kept so that OnShutdown and Dispose can unsubscribe the exact delegate the constructor
        /// added to the three shutdown events.
        /// </summary>
        private EventHandler shutdownHandler;
        private string keyName;
        private string signature;
        private string comments;
        internal LicenseFile owningFile;
        /// <summary>
        /// Created by InitializeCollections; holds the limits that Validate and the limit lookup
        /// methods work on.
        /// </summary>
        private LimitCollection limits;
        private StringCollection classes;
        private LicenseValuesDictionary values;
        private LicenseValuesDictionary metaValues;
        private LicenseValuesDictionary registrationInfo;
        private LicenseResourceCollection resources;
        private string eulaAddress;
        private string type;
        /// <summary>
        /// Both flags are set by CheckAdminRequirement from the current Windows principal.
        /// </summary>
        private bool adminChecked;
        private bool isAdmin;
        private SerialNumberInfo serialNumberInfo;
        private bool canUnlockBySerial;
        /// <summary>
        /// True after ReadFromXml met a Data element it could not decrypt, either because it had no
        /// key or because the bytes did not match. EnsureDecrypted throws while this is set.
        /// </summary>
        private bool isStillEncrypted;
        private bool isTemplate;
        /// <summary>
        /// Cached entry from runtimeStates, looked up on the first RuntimeState access and reused
        /// afterwards.
        /// </summary>
        private RuntimeStateEntry runtimeStateEntry;
        private bool isReadOnly;
        /// <summary>
        /// Set by MakeReadOnly. Validate returns Invalid while this is still zero.
        /// </summary>
        private long readOnlyTicks;
        /// <summary>
        /// Set when a serial different from the stored one is applied; WasUnlockedThisTime reports
        /// it only while IsUnlocked holds.
        /// </summary>
        private bool wasUnlockedThisTime;
        private bool isEditing;
        /// <summary>
        /// True for the duration of Validate, which makes OnChanged mark every change as dirty.
        /// </summary>
        private bool validating;
        /// <summary>
        /// Set while TryDecryptData reloads properties, so OnChanged and CheckWritable return early
        /// and the reload raises no change events.
        /// </summary>
        private bool suppressChanges;
        private Thread keepAliveThread;
        private Hashtable sharedState;

        /// <summary>
        /// Starts true so that the first keyed WriteToXml of a new license always encrypts.
        /// </summary>
        private bool dirty = true;
        private Version version = CurrentVersion;
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens. This id also keys runtimeStates,
        /// sharedStates and the lookup in the original file.
        /// </summary>
        private string licenseId = Guid.NewGuid().ToString("N");
        private LicenseValuesDictionary editorState = new LicenseValuesDictionary();
        /// <summary>
        /// WriteToXml writes each of these options as an attribute only when it differs from the
        /// value set here. ReadProperties treats a missing attribute as this same value.
        /// </summary>
        private AdminRunRequirement requireAdminOnFirstRun = AdminRunRequirement.ApplicationsAndServices;
        private bool demandAuthenticationForWeb = true;
        private bool disallowImpersonationForWeb = true;
        private SecureStorageRequirement secureStorageRequirement = SecureStorageRequirement.Required;
        private bool hardFailureIfFormShown = true;
        #endregion

        #region Events
        /// <summary>
        /// Explicit IChange event; add and remove take lock(this) so concurrent subscriptions do
        /// not lose delegates.
        /// </summary>
        event ActivationHandler IChange.Changed
        {
            add
            {
                lock (this)
                {
                    changed += value;
                }
            }
            remove
            {
                lock (this)
                {
                    changed -= value;
                }
            }
        }

        /// <summary>
        /// Skips OnChanged entirely when nobody subscribes. Otherwise it pushes the collection that
        /// changed onto BubbleStack, so handlers can see which collection the element came from.
        /// </summary>
        private void RaiseCollectionChanged(object sender, string propertyName, object element, CollectionChangeAction action)
        {
            if (changed != null)
            {
                ActivationEventArgs args = new ActivationEventArgs(propertyName, this, element, action);
                args.BubbleStack.Push(sender);
                OnChanged(args);
            }
        }

        private void RaisePropertyChanged(string propertyName)
        {
            if (changed != null)
            {
                ActivationEventArgs args = new ActivationEventArgs(propertyName, this);
                OnChanged(args);
            }
        }

        /// <summary>
        /// Central change sink for direct property changes and for anything bubbled up from
        /// collections, serial info or child limits. It decides whether the encrypted cache is
        /// stale and then forwards the event to subscribers.
        /// </summary>
        private void OnChanged(ActivationEventArgs args)
        {
            // Set only while TryDecryptData reloads, so loading stored values neither invalidates
            // the cache nor notifies anyone.
            if (suppressChanges)
            {
                return;
            }

            // During Validate, or while contexts are pending, every change, even to an unencrypted
            // attribute, marks the license for re-encryption.
            if (validating || (_pendingContexts != null && _pendingContexts.Count > 0))
            {
                dirty = true;
                encryptedData = null;
            }
            else
            {
                // These properties are not part of the encrypted data
                switch (args.Name)
                {
                    case "EditorState":
                    case "MetaValues":
                    case "RegistrationInfo":
                    case "Signature":
                    case "IsNew":
                    case "KeyName":
                        break;
                    // Any other name, for example "Limits" or "Version", belongs to the encrypted
                    // part. Clearing encryptedData makes WriteToXml build new cipher text instead
                    // of reusing the old one.
                    default:
                        dirty = true;
                        encryptedData = null;
                        break;
                }
            }

            if (changed != null)
            {
                changed(this, args);
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Wires the child collections, then hooks DomainUnload, ProcessExit and Windows Forms
        /// ApplicationExit so OnShutdown can stop the keep-alive thread when the process or domain
        /// ends.
        /// </summary>
        public SecureLicense()
        {
            InitializeCollections();
            shutdownHandler = new EventHandler(OnShutdown);
            AppDomain.CurrentDomain.DomainUnload += shutdownHandler;
            AppDomain.CurrentDomain.ProcessExit += shutdownHandler;
            System.Windows.Forms.Application.ApplicationExit += shutdownHandler;
        }

        /// <summary>
        /// Deserialization constructor. It rebuilds the license from the XML string that
        /// GetObjectData stored under "SecureLicense", read with no key, so a Data element stays
        /// encrypted.
        /// </summary>
        private SecureLicense(SerializationInfo info, StreamingContext context)
        {
            limits = new LimitCollection(this, this);
            LoadFromXmlString(info.GetValue("SecureLicense", typeof(string)) as string);
        }

        /// <summary>
        /// Each collection's Changed event maps to a handler that reports it under a property name,
        /// such as "Values". Serial number info bubbles through OnSerialNumberInfoChanged with its
        /// own event args.
        /// </summary>
        private void InitializeCollections()
        {
            limits = new LimitCollection(this, this);
            limits.Changed += new ExpirationHandler(OnLimitsChanged);
            values = new LicenseValuesDictionary();
            values.Changed += new ExpirationHandler(OnValuesChanged);
            metaValues = new LicenseValuesDictionary();
            metaValues.Changed += new ExpirationHandler(OnMetaValuesChanged);
            registrationInfo = new LicenseValuesDictionary();
            registrationInfo.Changed += new ExpirationHandler(OnRegistrationInfoChanged);
            classes = new StringCollection();
            classes.Changed += new ExpirationHandler(OnClassesChanged);
            resources = new LicenseResourceCollection();
            resources.Changed += new ExpirationHandler(OnResourcesChanged);
            serialNumberInfo = new SerialNumberInfo(this);
            ((IChange)serialNumberInfo).Changed += new ActivationHandler(OnSerialNumberInfoChanged);
        }
        #endregion

        #region Events Handlers
        /// <summary>
        /// Pushes the serial info as sender and reuses its event args, so the property name it
        /// reported reaches OnChanged unchanged.
        /// </summary>
        private void OnSerialNumberInfoChanged(object sender, ActivationEventArgs args)
        {
            args.BubbleStack.Push(sender);
            OnChanged(args);
        }

        private void OnRegistrationInfoChanged(object sender, ChangedEventArgs args)
        {
            RaiseCollectionChanged(sender, "RegistrationInfo", args.Element, args.Action);
        }

        /// <summary>
        /// EnsureWritable throws from inside the collection's notification when the license is
        /// read-only or still encrypted. AttachChangeBubbler then hooks an added limit, so edits
        /// inside it also reach OnChanged.
        /// </summary>
        private void OnLimitsChanged(object sender, ChangedEventArgs args)
        {
            EnsureWritable();
            RaiseCollectionChanged(sender, "Limits", args.Element, args.Action);
            AttachChangeBubbler(args);
        }

        /// <summary>
        /// Each nesting level pushes its own sender, so BubbleStack ends up holding the path from
        /// the changed object outward.
        /// </summary>
        private void OnChildChanged(object sender, ActivationEventArgs args)
        {
            args.BubbleStack.Push(sender);
            OnChanged(args);
        }

        private void OnMetaValuesChanged(object sender, ChangedEventArgs args)
        {
            RaiseCollectionChanged(sender, "MetaValues", args.Element, args.Action);
        }

        private void OnValuesChanged(object sender, ChangedEventArgs args)
        {
            RaiseCollectionChanged(sender, "Values", args.Element, args.Action);
        }

        private void OnClassesChanged(object sender, ChangedEventArgs args)
        {
            RaiseCollectionChanged(sender, "Classes", args.Element, args.Action);
        }

        /// <summary>
        /// Same pattern as limits: resources need a writable, decrypted license, and added
        /// resources are hooked for bubbling.
        /// </summary>
        private void OnResourcesChanged(object sender, ChangedEventArgs args)
        {
            EnsureWritable();
            RaiseCollectionChanged(sender, "Resources", args.Element, args.Action);
            AttachChangeBubbler(args);
        }

        /// <summary>
        /// Unsubscribes from all three shutdown events first, so later events do not call it again.
        /// It then aborts the keep-alive thread only when that thread is waiting, sleeping or
        /// joining.
        /// </summary>
        private void OnShutdown(object sender, EventArgs e)
        {
            AppDomain.CurrentDomain.DomainUnload -= shutdownHandler;
            AppDomain.CurrentDomain.ProcessExit -= shutdownHandler;
            System.Windows.Forms.Application.ApplicationExit -= shutdownHandler;
            // Taken under the same SyncRoot that KeepAliveWorker uses to clear keepAliveThread, so
            // the thread is not read while it is being reset.
            lock (LicenseValidator.SyncRoot)
            {
                if (keepAliveThread != null && keepAliveThread.ThreadState == ThreadState.WaitSleepJoin)
                {
                    keepAliveThread.Abort();
                }
            }
        }
        #endregion

        /// <summary>
        /// Drops the cached cipher text. A later WriteToXml then writes the properties again,
        /// encrypted when it is given a key.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void InvalidateData()
        {
            encryptedData = null;
        }

        /// <summary>
        /// Releases one reference on the limit collection. When
        /// LicenseValidator.ShouldPerformFinalCleanup is set, it keeps releasing until ReleaseRef
        /// reports true. Only a successful release clears read-only state and the signature,
        /// disposes and clears the limits, and suppresses finalization.
        /// </summary>
        public override void Dispose()
        {
            lock (LicenseValidator.SyncRoot)
            {
                bool released = limits.ReleaseRef();
                if (!released && LicenseValidator.ShouldPerformFinalCleanup)
                {
                    while (!released)
                    {
                        released = limits.ReleaseRef();
                    }
                }

                if (released)
                {
                    isReadOnly = false;
                    signature = null;
                    foreach (Limit limit in limits)
                    {
                        limit.Dispose();
                    }
                    limits.Clear();
                    GC.SuppressFinalize(this);
                }
            }

            // A cached license keeps its shutdown handlers so OnShutdown can still stop the
            // keep-alive thread started by Flush.
            if (!_isCached)
            {
                AppDomain.CurrentDomain.DomainUnload -= shutdownHandler;
                AppDomain.CurrentDomain.ProcessExit -= shutdownHandler;
                System.Windows.Forms.Application.ApplicationExit -= shutdownHandler;
            }
        }

        #region Properties
        /// <summary>
        /// Uses CheckWritable(true), so the key name can change while the data is still encrypted;
        /// it is an attribute outside Data.
        /// </summary>
        public string KeyName
        {
            get { return keyName; }
            set
            {
                CheckWritable(true);
                if (keyName != value)
                {
                    keyName = value;
                    RaisePropertyChanged("KeyName");
                }
            }
        }

        /// <summary>
        /// No writability check, since the signature is an attribute outside Data. A non-null value
        /// also raises IsNew, because IsNew is derived from signature being null.
        /// </summary>
        public string Signature
        {
            get { return signature; }
            set
            {
                if (signature != value)
                {
                    signature = value;
                    RaisePropertyChanged("Signature");
                    if (signature != null)
                    {
                        RaisePropertyChanged("IsNew");
                    }
                }
            }
        }

        /// <summary>
        /// Values outside MinVersion..CurrentVersion throw E_InvalidVersion, with CurrentVersion as
        /// the message argument.
        /// </summary>
        public Version Version
        {
            get { return version; }
            set
            {
                EnsureWritable();
                if (value < MinVersion || value > CurrentVersion)
                {
                    throw new SecureLicenseException("E_InvalidVersion", new object[] { CurrentVersion });
                }
                if (version != value)
                {
                    version = value;
                    RaisePropertyChanged("Version");
                }
            }
        }

        /// <summary>
        /// Comments are part of the protected data and are written as a CDATA section inside Data.
        /// </summary>
        public string Comments
        {
            get { return comments; }
            set
            {
                EnsureWritable();
                if (comments != value)
                {
                    comments = value;
                    RaisePropertyChanged("Comments");
                }
            }
        }

        public LicenseFile LicenseFile
        {
            get { return owningFile; }
        }

        /// <summary>
        /// Stored in RegistrationInfo under "Name", so it is written outside the encrypted part and
        /// changing it does not force re-encryption.
        /// </summary>
        public string Username
        {
            get { return RegistrationInfo["Name"]; }
            set { RegistrationInfo["Name"] = value; }
        }

        public string Organization
        {
            get { return RegistrationInfo["Organization"]; }
            set { RegistrationInfo["Organization"] = value; }
        }

        /// <summary>
        /// Null is rejected only when it differs from the current value. The id keys runtimeStates,
        /// sharedStates and the license lookup in ClearSerialNumbersAndActivationData.
        /// </summary>
        public string LicenseId
        {
            get { return licenseId; }
            set
            {
                EnsureWritable();
                if (licenseId != value)
                {
                    if (value == null)
                    {
                        throw new ArgumentNullException("LicenseId",
                            SR.GetString("E_PropertyCannotBeNull", new object[] { "LicenseId" }));
                    }
                    licenseId = value;
                    RaisePropertyChanged("LicenseId");
                }
            }
        }

        /// <summary>
        /// Returns the whole owning file's XML when the license belongs to a file; otherwise it
        /// returns this license's own XML, written without a key.
        /// </summary>
        public override string LicenseKey
        {
            get
            {
                if (owningFile == null)
                {
                    return ToXmlString();
                }
                return owningFile.ToXmlString();
            }
        }

        /// <summary>
        /// EnsureDecrypted throws E_LicenseStillEncrypted when the current context cannot decrypt
        /// the license first.
        /// </summary>
        public LimitCollection Limits
        {
            get
            {
                EnsureDecrypted();
                return limits;
            }
        }

        /// <summary>
        /// Not guarded by EnsureDecrypted, because Class elements are written outside Data.
        /// </summary>
        public StringCollection Classes
        {
            get { return classes; }
        }

        public LicenseValuesDictionary Values
        {
            get
            {
                EnsureDecrypted();
                return values;
            }
        }

        public LicenseValuesDictionary MetaValues
        {
            get { return metaValues; }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public LicenseValuesDictionary EditorState
        {
            get { return editorState; }
        }

        public LicenseValuesDictionary RegistrationInfo
        {
            get { return registrationInfo; }
        }

        public LicenseResourceCollection Resources
        {
            get
            {
                EnsureDecrypted();
                return resources;
            }
        }

        /// <summary>
        /// Validated by SharedToolbox.ValidateUrl before it is stored. WriteToXml XML-encodes it
        /// and ReadProperties decodes it.
        /// </summary>
        public string EulaAddress
        {
            get { return eulaAddress; }
            set
            {
                EnsureWritable();
                if (eulaAddress != value)
                {
                    SharedToolbox.ValidateUrl(value, true);
                    eulaAddress = value;
                    RaisePropertyChanged("EulaAddress");
                }
            }
        }

        public string Type
        {
            get
            {
                EnsureDecrypted();
                return type;
            }
            set
            {
                EnsureWritable();
                if (type != value)
                {
                    type = value;
                    RaisePropertyChanged("Type");
                }
            }
        }

        /// <summary>
        /// Read by CheckAdminRequirement. It is written as an integer attribute only when it is not
        /// ApplicationsAndServices.
        /// </summary>
        public AdminRunRequirement RequireAdminOnFirstRun
        {
            get { return requireAdminOnFirstRun; }
            set
            {
                EnsureWritable();
                if (requireAdminOnFirstRun != value)
                {
                    requireAdminOnFirstRun = value;
                    RaisePropertyChanged("RequiredAdminOnFirstRun");
                }
                requireAdminOnFirstRun = value;
            }
        }

        public bool DemandAuthenticationForWeb
        {
            get { return demandAuthenticationForWeb; }
            set
            {
                EnsureWritable();
                if (demandAuthenticationForWeb != value)
                {
                    demandAuthenticationForWeb = value;
                    RaisePropertyChanged("DemandAuthenticationForWeb");
                }
            }
        }

        public bool DisallowImpersonationForWeb
        {
            get { return disallowImpersonationForWeb; }
            set
            {
                EnsureWritable();
                if (disallowImpersonationForWeb != value)
                {
                    disallowImpersonationForWeb = value;
                    RaisePropertyChanged("DisallowImpersonationForWeb");
                }
            }
        }

        /// <summary>
        /// Written as an integer attribute only when it is not Required; a missing attribute reads
        /// back as Required.
        /// </summary>
        public SecureStorageRequirement SecureStorageRequirement
        {
            get
            {
                EnsureDecrypted();
                return secureStorageRequirement;
            }
            set
            {
                EnsureWritable();
                if (secureStorageRequirement != value)
                {
                    secureStorageRequirement = value;
                    RaisePropertyChanged("FailOnNoSecureStorage");
                }
            }
        }

        public SerialNumberInfo SerialNumberInfo
        {
            get
            {
                EnsureDecrypted();
                return serialNumberInfo;
            }
        }

        /// <summary>
        /// The setter forwards to serialNumberInfo, whose own change event bubbles through
        /// OnSerialNumberInfoChanged.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                EnsureDecrypted();
                return serialNumberInfo.SerialNumber;
            }
            set { serialNumberInfo.SerialNumber = value; }
        }

        /// <summary>
        /// Gates all serial handling: Validate, TryUnlockBySerial, IsUnlocked and
        /// ClearSerialNumbersAndActivationData check it first.
        /// </summary>
        public bool CanUnlockBySerial
        {
            get
            {
                EnsureDecrypted();
                return canUnlockBySerial;
            }
            set
            {
                EnsureWritable();
                if (canUnlockBySerial != value)
                {
                    canUnlockBySerial = value;
                    RaisePropertyChanged("UnlockBySerial");
                }
            }
        }

        public bool HardFailureIfFormShown
        {
            get { return hardFailureIfFormShown; }
            set
            {
                EnsureWritable();
                if (hardFailureIfFormShown != value)
                {
                    hardFailureIfFormShown = value;
                    RaisePropertyChanged("HardFailureIfFormShown");
                }
            }
        }

        public bool IsStillEncrypted
        {
            get { return isStillEncrypted; }
        }

        /// <summary>
        /// A template always reports IsEditing as true.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public bool IsTemplate
        {
            get { return isTemplate; }
            set
            {
                EnsureWritable();
                if (isTemplate != value)
                {
                    isTemplate = value;
                    RaisePropertyChanged("IsTemplate");
                }
            }
        }

        /// <summary>
        /// Lazily binds this license to a shared entry keyed by licenseId, so separate instances
        /// with the same id share one state table.
        /// </summary>
        public Hashtable RuntimeState
        {
            get
            {
                if (runtimeStateEntry == null)
                {
                    RuntimeStateEntry entry = runtimeStates[licenseId] as RuntimeStateEntry;
                    if (entry == null)
                    {
                        entry = new RuntimeStateEntry();
                        runtimeStates[licenseId] = entry;

                        // Drop the entries that were not used for a while
                        if (runtimeStates.Count > 20)
                        {
                            // Idle timeout in minutes. With the default of 60, an entry last
                            // touched 61 minutes ago is removed.
                            int timeout = 60;
                            // Outside a web request, or without a session, the session lookup may
                            // throw; the catch keeps 60 minutes. The session timeout is used only
                            // when it is larger.
                            try
                            {
                                if (Toolbox.IsWebRequest && HttpContext.Current.Session.Timeout > timeout)
                                {
                                    timeout = HttpContext.Current.Session.Timeout;
                                }
                            }
                            catch
                            {
                            }

                            // Keys are collected first because a Hashtable cannot be changed while
                            // it is being enumerated.
                            ArrayList expired = new ArrayList();
                            foreach (DictionaryEntry item in runtimeStates)
                            {
                                if (((RuntimeStateEntry)item.Value).LastAccess.AddMinutes(timeout) < DateTime.UtcNow)
                                {
                                    expired.Add(item.Key);
                                }
                            }
                            foreach (object key in expired)
                            {
                                runtimeStates.Remove(key);
                            }
                        }
                    }
                    runtimeStateEntry = entry;
                }

                // Refreshed on every access, whatever the caller, so an entry in use is not
                // pruned.
                runtimeStateEntry.LastAccess = DateTime.UtcNow;
                // Callers outside Limit and outside this assembly get null instead of the table,
                // and the license loses its signature.
                if (!Check.CalledByType(typeof(Limit)) && !Check.CheckCalledByThisAssembly())
                {
                    signature = null;
                    return null;
                }
                return runtimeStateEntry.State;
            }
        }

        public bool IsEmbedded
        {
            get { return owningFile != null && owningFile.IsEmbedded; }
        }

        public bool IsReadOnly
        {
            get { return isReadOnly; }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public bool IsNew
        {
            // A license counts as new until it has been signed.
            get { return signature == null; }
        }

        /// <summary>
        /// Goes through the Limits getter, so it throws if the license is still encrypted.
        /// </summary>
        public bool IsTrial
        {
            get { return Limits.FindLimitByType(typeof(TrialLimit), true) != null; }
        }

        public bool IsUpgrade
        {
            get { return Limits.FindLimitByType(typeof(UpgradeLimit), true) != null; }
        }

        /// <summary>
        /// Needs unlocking enabled and a serial that is not just the prefix. With prefix "AB-", a
        /// serial of "AB-" reports false.
        /// </summary>
        public bool IsUnlocked
        {
            get
            {
                EnsureDecrypted();
                return CanUnlockBySerial && SerialNumber != null && SerialNumber != SerialNumberInfo.Prefix;
            }
        }

        public bool WasUnlockedThisTime
        {
            get { return IsUnlocked && wasUnlockedThisTime; }
        }

        /// <summary>
        /// False when there are no activation limits; otherwise true as soon as one of them reports
        /// HasActivated.
        /// </summary>
        public bool IsActivated
        {
            get
            {
                Limit[] activationLimits = Limits.FindLimitsByType(typeof(ActivationLimit), true);
                if (activationLimits == null || activationLimits.Length == 0)
                {
                    return false;
                }
                foreach (Limit limit in activationLimits)
                {
                    ActivationLimit activation = (ActivationLimit)limit;
                    if (activation.HasActivated)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Uses the type indexer of the limit collection, not the type search that IsActivated
        /// uses.
        /// </summary>
        public bool IsActivation
        {
            get { return Limits[typeof(ActivationLimit)] != null; }
        }

        /// <summary>
        /// Templates report editing whatever the stored flag says.
        /// </summary>
        public bool IsEditing
        {
            get { return isEditing || isTemplate; }
            set { isEditing = value; }
        }
        #endregion

        #region Validation
        /// <summary>
        /// Validates the license against a context in stages. First it settles the serial number
        /// when unlocking is allowed, then it checks that the licensed type is covered, then it
        /// runs the limits, and finally it rolls back or propagates the serial depending on the
        /// outcome. The validating flag stays set throughout, so every change made here marks the
        /// license dirty.
        /// </summary>
        internal ValidationResult Validate(LicenseContext context)
        {
            EnsureDecrypted();
            validating = true;
            // The serial and its external flag are remembered so failed paths can put the earlier
            // serial back.
            string originalSerial = null;
            bool originalExternal = SerialNumberInfo.SerialExternal;
            bool external = false;
            try
            {
                // Limits need a back-reference to this license before they validate.
                if (limits.License == null)
                {
                    limits.License = this;
                }

                originalSerial = serialNumberInfo.SerialNumber;
                if (canUnlockBySerial)
                {
                    // A fresh serial is looked for when the request asks for one, when none is
                    // stored, or when the stored one came from an external source and must be
                    // found again.
                    if (context.RequestInfo.ShouldGetNewSerialNumber || serialNumberInfo.SerialNumber == null || serialNumberInfo.SerialExternal)
                    {
                        string serial = null;

                        // Serial numbers given with the request
                        string[] candidates = context.RequestInfo.SerialNumbers;
                        if (candidates != null)
                        {
                            foreach (string candidate in candidates)
                            {
                                if (candidate == null)
                                {
                                    continue;
                                }
                                // A candidate equal to a stored serial that was not external is
                                // not applied again. The first candidate ApplySerialNumber accepts
                                // wins.
                                if (serialNumberInfo.SerialExternal || candidate != serialNumberInfo.SerialNumber)
                                {
                                    if (ApplySerialNumber(context, candidate) == ValidationResult.Valid)
                                    {
                                        serial = candidate;
                                        external = true;
                                        break;
                                    }
                                }
                            }
                        }

                        // Serial numbers stored for the assembly or the product
                        if (serial == null)
                        {
                            // Looks up serials by the assembly's simple name first, and by the
                            // product name only when the assembly has none.
                            candidates = Config.GetSerialNumber(context.LicensedType.Assembly.GetName().Name);
                            if (candidates == null && context.SupportInfo.Product != null)
                            {
                                candidates = Config.GetSerialNumber(context.SupportInfo.Product);
                            }
                            if (candidates != null)
                            {
                                foreach (string candidate in candidates)
                                {
                                    if (candidate == null)
                                    {
                                        continue;
                                    }
                                    if (serialNumberInfo.SerialExternal || candidate != serialNumberInfo.SerialNumber)
                                    {
                                        if (ApplySerialNumber(context, candidate) == ValidationResult.Valid)
                                        {
                                            serial = candidate;
                                            external = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // When no candidate works, this reports a missing or requested serial. If
                        // the latest record is already E_InvalidSerialNumber from a rejected
                        // candidate, that error stands and only Invalid is returned.
                        if (serial == null || serial.Length == 0)
                        {
                            if (context.LatestValidationRecord == null || context.LatestValidationRecord.ErrorCode != "E_InvalidSerialNumber")
                            {
                                return context.ReportError(
                                    context.RequestInfo.ShouldGetNewSerialNumber ? "E_RequestingNewSerialNumber" : "E_MissingSerialNumber",
                                    this, null, ErrorSeverity.Low, new object[0]);
                            }
                            return ValidationResult.Invalid;
                        }

                        // A serial found this way is stored as external and marks the license as
                        // unlocked this time.
                        if (serialNumberInfo.SerialNumber != serial)
                        {
                            serialNumberInfo.SerialNumber = serial;
                            serialNumberInfo.SerialExternal = external;
                            wasUnlockedThisTime = true;
                        }
                    }
                    else
                    {
                        // When no new serial is needed, the stored one is applied again so seed
                        // and serialData are rebuilt for this run.
                        if (serialNumberInfo.SerialNumber == null)
                        {
                            return context.ReportError("E_MissingSerialNumber", this, null, ErrorSeverity.Low, new object[0]);
                        }
                        ValidationResult serialResult = ApplySerialNumber(context, serialNumberInfo.SerialNumber);
                        if (serialResult != ValidationResult.Valid)
                        {
                            return serialResult;
                        }
                    }
                }

                // The type's full name must be listed in classes unless the list is empty or holds
                // "*".
                if (!IsComponentAllowed(context.LicensedType.FullName))
                {
                    return context.ReportError("E_NoComponentInLicense", this, new object[] { context.LicensedType });
                }

                ValidationResult result = limits.Validate(context);
                // A license that is unsigned, or was never made read-only, fails here whatever the
                // limits returned, and a serial applied above is rolled back together with its
                // external flag.
                if (signature == null || readOnlyTicks == 0L)
                {
                    if (serialNumberInfo.SerialNumber != originalSerial)
                    {
                        serialNumberInfo.SerialNumber = originalSerial;
                        serialNumberInfo.SerialExternal = originalExternal;
                    }
                    return ValidationResult.Invalid;
                }

                // After a successful activation recorded in context.Items, every other license in
                // the same file that covers this type has its serial and activation data cleared,
                // without saving.
                if (context.Items["SuccessActivation"] != null && result == ValidationResult.Valid)
                {
                    // Deactivate the other licenses of the file
                    foreach (SecureLicense license in LicenseFile.Licenses)
                    {
                        if (license.IsComponentAllowed(context.LicensedType.FullName) && license != this)
                        {
                            license.ClearSerialNumbersAndActivationData(false);
                        }
                    }
                    dirty = true;
                }
                else if (result == ValidationResult.Invalid || result == ValidationResult.Canceled)
                {
                    if (serialNumberInfo.SerialNumber != originalSerial)
                    {
                        serialNumberInfo.SerialNumber = originalSerial;
                    }
                }
                return result;
            }
            finally
            {
                // Reset even when an exception escapes, so later changes go back to the normal
                // dirty rules in OnChanged.
                validating = false;
            }
        }

        /// <summary>
        /// Decodes a serial through the context and accepts it only if its seed fits the configured
        /// range and step. For example, with MinSeed 100 and Step 5, seed 115 passes and 117 fails,
        /// because (117-100)%5 is 2. Any non-zero 4-byte group in serialData then initializes the
        /// limit it names.
        /// </summary>
        private ValidationResult ApplySerialNumber(LicenseContext context, string serial)
        {
            // CheckSerialNumber writes the decoded seed straight into serialNumberInfo._seed and
            // the extra bytes into serialData.
            if (!context.CheckSerialNumber(serial, serialNumberInfo, out serialNumberInfo._seed, out serialData))
            {
                return context.ReportError("E_InvalidSerialNumber", this, new object[] { serial });
            }

            if (serialNumberInfo._seed < serialNumberInfo.MinSeed
                || serialNumberInfo._seed > serialNumberInfo.MaxSeed
                || (serialNumberInfo._seed - serialNumberInfo.MinSeed) % serialNumberInfo.Step != 0)
            {
                return context.ReportError("E_InvalidSerialNumber", this, new object[] { serial });
            }

            byte[] data = serialData;
            if (data != null)
            {
                // Groups start at index 1 because byte 0 holds the flag bits read by HasFlag.
                for (int index = 1; index < data.Length; index += 4)
                {
                    if (data[index] != 0 || data[index + 1] != 0 || data[index + 2] != 0 || data[index + 3] != 0)
                    {
                        // The top five bits of the group's last byte give the limit ordinal. For
                        // example, a value of 16 gives 16>>3 = 2.
                        Limit limit = Limits.FindLimitByOrdinal(data[index + 3] >> 3);
                        IExtendableLimit extendable = limit as IExtendableLimit;
                        // A group that names a missing limit, or one that cannot be extended,
                        // rejects the whole serial.
                        if (extendable == null)
                        {
                            return context.ReportError("E_CouldNotInitializeFromSerialNumber", this, new object[0]);
                        }
                        if (!extendable.InitializeFromSerialNumber(context, serial, index))
                        {
                            return context.ReportError("E_CouldNotInitializeFromSerialNumber", this, new object[0]);
                        }
                    }
                }
            }

            if (serial != serialNumberInfo.SerialNumber)
            {
                wasUnlockedThisTime = true;
            }
            return ValidationResult.Valid;
        }

        /// <summary>
        /// Returns a guard that may hold a Windows impersonation context, built according to
        /// requireAdminOnFirstRun. Under AdminRunRequirement.No, or on a web request unless the
        /// requirement is All, it returns the guard untouched.
        /// </summary>
        private AdminRunResult CheckAdminRequirement(LicenseContext context)
        {
            AdminRunResult result = new AdminRunResult();
            if (requireAdminOnFirstRun != AdminRunRequirement.No)
            {
                if (requireAdminOnFirstRun == AdminRunRequirement.All || !Toolbox.IsWebRequest)
                {
                    adminChecked = true;
                    WindowsIdentity identity = WindowsIdentity.GetCurrent();
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                    // The remaining checks run only while GetSharedState(true) returns null.
                    if (GetSharedState(true) == null)
                    {
                        if (context.IsWebRequest || context.IsWebServiceRequest)
                        {
                            // For web requests with authentication demanded, an administrator
                            // Windows user of the request is impersonated. Without an
                            // impersonation, the response is ended with status 401.
                            if (demandAuthenticationForWeb)
                            {
                                HttpContext http = context.GetHttpContext();
                                if (http != null)
                                {
                                    bool sameIdentity = false;
                                    if (http.User != null)
                                    {
                                        using (WindowsIdentity current = WindowsIdentity.GetCurrent())
                                        {
                                            sameIdentity = string.Compare(http.User.Identity.Name, current.Name) == 0;
                                        }
                                    }

                                    if (http.User != null && http.User is WindowsPrincipal)
                                    {
                                        principal = http.User as WindowsPrincipal;
                                        if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                                        {
                                            identity = principal.Identity as WindowsIdentity;
                                            if (identity != null)
                                            {
                                                result.ImpersonationContext = identity.Impersonate();
                                            }
                                            isAdmin = true;
                                        }
                                    }

                                    if (result.ImpersonationContext == null)
                                    {
                                        http.Response.Status = "401 " + SR.GetString("E_AdminRequiredFirstRun", new object[0]);
                                        http.Response.End();
                                    }
                                    else if (!isAdmin && disallowImpersonationForWeb)
                                    {
                                        if (sameIdentity)
                                        {
                                            context.ReportError("E_WebImpersonationNotAllowed", this, null, ErrorSeverity.High, new object[0]);
                                            http.Response.Status = "403 " + SR.GetString("E_WebImpersonationNotAllowed", new object[0]);
                                            http.Response.End();
                                        }
                                    }
                                }
                            }
                        }
                        else if (!context.IsServiceRequest && !context.HasAdminBeenPrompted)
                        {
                            context.HasAdminBeenPrompted = true;
                            if (!result.IsImpersonating)
                            {
                                context.HasAdminBeenPrompted = true;
                            }
                            isAdmin = true;
                        }

                        // Returns null when no impersonation began. Otherwise the shared folder is
                        // created if missing and passed to Toolbox.SecureDirectory.
                        if (!result.IsImpersonating)
                        {
                            return null;
                        }

                        GetSharedState(true);
                        if (!Directory.Exists(Config.SharedFolder))
                        {
                            Directory.CreateDirectory(Config.SharedFolder);
                        }
                        Toolbox.SecureDirectory(Config.SharedFolder);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false when unlocking is disabled or the serial is null or blank; "  " trims to
        /// empty. A serial equal to the stored one is only checked with CheckSerialNumber, without
        /// the seed range or limit initialization. A different serial must pass ApplySerialNumber
        /// before it is stored.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public bool TryUnlockBySerial(LicenseContext context, string serial)
        {
            EnsureDecrypted();
            if (!canUnlockBySerial)
            {
                return false;
            }
            if (serial == null || serial.Trim().Length == 0)
            {
                return false;
            }
            if (serial == serialNumberInfo.SerialNumber)
            {
                int seed;
                byte[] data;
                return context.CheckSerialNumber(serial, serialNumberInfo, out seed, out data);
            }
            if (ApplySerialNumber(context, serial) == ValidationResult.Valid)
            {
                serialNumberInfo.SerialNumber = serial;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the serial when unlocking is allowed and invalidates every activation limit. It
        /// dereferences LicenseFile, so the license must belong to a file. With save true, the
        /// current file is written back to its location.
        /// </summary>
        public void ClearSerialNumbersAndActivationData(bool save)
        {
            if (CanUnlockBySerial)
            {
                SerialNumber = null;
            }

            Limit[] activationLimits = Limits.FindLimitsByType(typeof(ActivationLimit), true);
            if (activationLimits != null)
            {
                foreach (Limit limit in activationLimits)
                {
                    ActivationLimit activation = (ActivationLimit)limit;
                    activation.Invalidate();
                }
            }

            // Deactivate the license in the original file too
            if (LicenseFile.OriginalLocation != null && File.Exists(LicenseFile.OriginalLocation))
            {
                LicenseFile original = new LicenseFile(LicenseFile.OriginalLocation, false);
                SecureLicense license = original.Licenses[licenseId];
                if (license != null)
                {
                    license.ClearSerialNumbersAndActivationData(save);
                }
            }

            if (save)
            {
                LicenseFile.Save(LicenseFile.Location, true, LicenseSaveType.Normal, true);
            }
        }
        #endregion

        #region Xml
        /// <summary>
        /// Reads one License element. Root attributes give version, signature, keyName and
        /// licenseId. Child elements then either carry a Data element holding the encrypted part,
        /// which is decrypted only when a key is passed, or the properties in plain form. Every
        /// failure surfaces as E_InvalidLicenseFile.
        /// </summary>
        internal void ReadFromXml(XmlReader reader, byte[] key)
        {
            Check.NotNull(reader, "reader");
            EnsureWritable();
            try
            {
                reader.MoveToContent();
                string attribute = reader.GetAttribute("version");
                // A missing or too-low version throws here, but the catch below wraps it as
                // E_InvalidLicenseFile with this exception as the inner one.
                if (attribute == null)
                {
                    throw new SecureLicenseException("E_InvalidVersion");
                }
                version = new Version(attribute);
                if (version < MinVersion)
                {
                    throw new SecureLicenseException("E_InvalidVersion");
                }
                signature = reader.GetAttribute("signature");
                keyName = reader.GetAttribute("keyName");
                licenseId = reader.GetAttribute("licenseId");
                reader.Read();
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    reader.MoveToContent();
                    if (reader.IsStartElement())
                    {
                        switch (reader.Name)
                        {
                            case "Data":
                                encryptedData = reader.ReadElementString();
                                isStillEncrypted = true;
                                // Without a key, the properties stay unread until TryDecryptData
                                // or ReloadWithKey is called with one.
                                if (key == null)
                                {
                                    reader.Read();
                                    continue;
                                }
                                XmlReader dataReader = DecryptData(key);
                                if (dataReader != null)
                                {
                                    isStillEncrypted = false;
                                    if (!ReadProperties(dataReader))
                                    {
                                        throw new SecureLicenseException("E_InvalidLicenseFile", null, ErrorSeverity.Normal, new object[0]);
                                    }
                                }
                                dataReader.Close();
                                continue;
                            case "Class":
                                attribute = reader.GetAttribute("name");
                                if (attribute != null && attribute.Length > 0)
                                {
                                    classes.Add(attribute);
                                }
                                reader.Skip();
                                continue;
                            case "MetaValues":
                                metaValues.ReadFromXml(reader);
                                continue;
                            case "EditorState":
                                editorState.ReadFromXml(reader);
                                continue;
                            case "RegistrationInfo":
                                registrationInfo.ReadFromXml(reader);
                                continue;
                            // Another License start tag ends this license without consuming that
                            // tag.
                            case "License":
                                dirty = false;
                                return;
                            // Any other element means the unencrypted layout, and ReadProperties
                            // consumes the rest of the children.
                            default:
                                // Unencrypted license
                                isStillEncrypted = false;
                                dirty = false;
                                if (ReadProperties(reader))
                                {
                                    return;
                                }
                                throw new SecureLicenseException("E_InvalidLicenseFile", null, ErrorSeverity.Normal, new object[0]);
                        }
                    }
                    // An end tag, such as this license's closing tag, ends the loop after it is
                    // consumed.
                    reader.Read();
                    break;
                }
                dirty = false;
            }
            catch (Exception e)
            {
                // Rethrows E_InvalidLicenseFile as it is, and wraps every other exception,
                // including E_InvalidVersion, into that error id.
                SecureLicenseException licenseException = e as SecureLicenseException;
                if (licenseException != null && licenseException.ErrorId == "E_InvalidLicenseFile")
                {
                    throw;
                }
                throw new SecureLicenseException("E_InvalidLicenseFile", e, ErrorSeverity.Normal, new object[0]);
            }
        }

        /// <summary>
        /// Reverses the layout WriteToXml produces. It decodes base64 and applies the same
        /// SharedToolbox.Scramble pass that WriteToXml applied last. Byte 0 is a marker, bytes 1 to
        /// 16 are the IV, and the rest is cipher text. For 49 bytes, it decrypts 32 bytes starting
        /// at offset 17.
        /// </summary>
        private XmlReader DecryptData(byte[] key)
        {
            if (key != null)
            {
                byte[] data = Convert.FromBase64String(encryptedData);
                SharedToolbox.Scramble(data);
                byte[] iv = new byte[16];
                Buffer.BlockCopy(data, 1, iv, 0, 16);
                using (Rijndael cipher = new RijndaelManaged())
                {
                    cipher.IV = iv;
                    cipher.Key = key;
                    // A wrong key normally fails the padding check and throws
                    // CryptographicException, which TryDecryptData catches.
                    data = cipher.CreateDecryptor().TransformFinalBlock(data, 17, data.Length - 16 - 1);
                }

                // Check the data starts with the root element
                if (data.Length > rootPrefix.Length)
                {
                    for (int index = 0; index < rootPrefix.Length; index++)
                    {
                        if (data[index] != rootPrefix[index])
                        {
                            return null;
                        }
                    }
                }

                // External entity resolution is off. The reader is moved past the root start tag,
                // so ReadProperties begins at its first child.
                XmlTextReader reader = new XmlTextReader(new MemoryStream(data, 0, data.Length, false, false));
                reader.XmlResolver = null;
                reader.MoveToContent();
                reader.Read();
                return reader;
            }
            return null;
        }

        /// <summary>
        /// Resets the protected options to their defaults and clears values, serial info and limits
        /// before reading. This way a reload with a key replaces what was there. It returns false
        /// when the serial info or any limit cannot be parsed, which callers turn into
        /// E_InvalidLicenseFile.
        /// </summary>
        private bool ReadProperties(XmlReader reader)
        {
            values.ClearForReload();
            serialNumberInfo.Clear();
            limits.Clear();
            eulaAddress = null;
            type = null;
            comments = null;
            requireAdminOnFirstRun = AdminRunRequirement.ApplicationsAndServices;
            demandAuthenticationForWeb = true;
            secureStorageRequirement = SecureStorageRequirement.Required;
            isTemplate = false;
            canUnlockBySerial = false;
            reader.MoveToContent();
            string attribute;
            // The loop stops at the first end tag that brings the reader back to this starting
            // depth, that is, the container's closing tag.
            int depth = reader.Depth;
            while (!reader.EOF)
            {
                reader.MoveToContent();
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "SerialNumber":
                            if (!serialNumberInfo.ReadFromXml(reader))
                            {
                                return false;
                            }
                            break;
                        case "Properties":
                            eulaAddress = Toolbox.XmlDecode(reader.GetAttribute("eulaAddress"));
                            type = reader.GetAttribute("type");
                            attribute = reader.GetAttribute("requireAdmin");
                            if (attribute != null)
                            {
                                // Enums are stored as integers; FastParseInt32 turns the text back
                                // into the numeric value.
                                requireAdminOnFirstRun = (AdminRunRequirement)Toolbox.FastParseInt32(attribute);
                            }
                            // These attributes are written only as "false", so anything else,
                            // including absence, means true.
                            demandAuthenticationForWeb = reader.GetAttribute("demandCredentials") != "false";
                            disallowImpersonationForWeb = reader.GetAttribute("disallowImpersonation") != "false";
                            attribute = reader.GetAttribute("secureStorageRequirement");
                            if (attribute != null)
                            {
                                secureStorageRequirement = (SecureStorageRequirement)Toolbox.FastParseInt32(attribute);
                            }
                            canUnlockBySerial = reader.GetAttribute("canUnlock") == "true";
                            isTemplate = reader.GetAttribute("isTemplate") == "true";
                            hardFailureIfFormShown = reader.GetAttribute("hardFailureIfFormShown") != "false";
                            reader.Skip();
                            break;
                        case "Class":
                            attribute = reader.GetAttribute("name");
                            if (attribute != null && attribute.Length > 0)
                            {
                                classes.Add(attribute);
                            }
                            reader.Skip();
                            break;
                        case "Comments":
                            comments = reader.ReadElementString();
                            break;
                        case "Values":
                            values.ReadFromXml(reader);
                            break;
                        case "EditorState":
                            editorState.ReadFromXml(reader);
                            break;
                        case "MetaValues":
                            metaValues.ReadFromXml(reader);
                            break;
                        case "RegistrationInfo":
                            registrationInfo.ReadFromXml(reader);
                            break;
                        case "Resources":
                            resources.ReadFromXml(reader);
                            break;
                        case "Limit":
                            Limit limit = Limit.ReadLimit(reader, this);
                            // One limit that cannot be read fails the whole property block.
                            if (limit == null)
                            {
                                return false;
                            }
                            limits.Add(limit);
                            break;
                        default:
                            // Unknown elements are stepped over one node at a time.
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
            dirty = false;
            return true;
        }

        /// <summary>
        /// Same as TryDecryptData without rethrowing cryptographic errors.
        /// </summary>
        public bool ReloadWithKey(byte[] key)
        {
            return TryDecryptData(key, false);
        }

        /// <summary>
        /// With a null key, it reports whether the license is already decrypted. An already
        /// decrypted license returns true without work. Otherwise it decrypts and reloads the
        /// properties with change events suppressed. A CryptographicException returns false, or is
        /// rethrown when throwOnError is true; other exceptions propagate.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool TryDecryptData(byte[] key, bool throwOnError)
        {
            if (key == null)
            {
                return !isStillEncrypted;
            }

            if (isStillEncrypted)
            {
                try
                {
                    if (encryptedData == null)
                    {
                        return false;
                    }
                    XmlReader reader = DecryptData(key);
                    if (reader == null)
                    {
                        return false;
                    }
                    suppressChanges = true;
                    try
                    {
                        if (ReadProperties(reader))
                        {
                            isStillEncrypted = false;
                            return true;
                        }
                    }
                    finally
                    {
                        suppressChanges = false;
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
            return true;
        }

        /// <summary>
        /// Writes one License element in the given mode. In Normal mode with a key, the protected
        /// part is serialized into a buffer, encrypted with a fresh IV, and cached in encryptedData
        /// until the next change. Without a key, cached cipher text is copied as is, or the
        /// properties are written in plain form. Returns false if a limit refuses to save.
        /// </summary>
        public bool WriteToXml(XmlWriter writer, LicenseSaveType mode, byte[] key)
        {
            Check.NotNull(writer, "writer");
            // Non-Normal modes write the protected part unencrypted, so a still-encrypted license
            // is decrypted first when a key is available.
            if (mode != LicenseSaveType.Normal && isStillEncrypted && key != null)
            {
                ReloadWithKey(key);
            }

            writer.WriteStartElement("License");
            writer.WriteAttributeString("version", version.ToString());
            // keyName and signature are written only in Normal mode, as are MetaValues,
            // RegistrationInfo and EditorState at the end.
            if (mode == LicenseSaveType.Normal && keyName != null && keyName.Length > 0)
            {
                writer.WriteAttributeString("keyName", keyName);
            }
            // A null id, possible after reading XML without a licenseId attribute, gets a new
            // GUID.
            if (licenseId == null)
            {
                licenseId = Guid.NewGuid().ToString("N");
            }
            writer.WriteAttributeString("licenseId", licenseId);
            if (mode == LicenseSaveType.Normal && signature != null)
            {
                writer.WriteAttributeString("signature", signature);
            }

            if (!isStillEncrypted)
            {
                XmlWriter dataWriter;
                StringWriter buffer = null;
                // Only Normal mode with a key buffers the protected part inside a Root element for
                // encryption. Otherwise the Properties and the later elements go straight into the
                // outer writer.
                if (mode == LicenseSaveType.Normal && key != null)
                {
                    buffer = new StringWriter();
                    XmlTextWriter textWriter = new XmlTextWriter(buffer);
                    textWriter.Formatting = Formatting.Indented;
                    textWriter.Indentation = 1;
                    textWriter.IndentChar = '\t';
                    dataWriter = textWriter;
                    dataWriter.WriteStartElement("Root");
                }
                else
                {
                    dataWriter = writer;
                }

                // Without a key, existing cipher text is copied through unchanged, because it
                // cannot be regenerated.
                if (encryptedData != null && key == null)
                {
                    writer.WriteStartElement("Data");
                    writer.WriteString(encryptedData);
                    writer.WriteEndElement();
                }
                else
                {
                    dataWriter.WriteStartElement("Properties");
                    if (isTemplate)
                    {
                        dataWriter.WriteAttributeString("isTemplate", "true");
                    }
                    if (canUnlockBySerial)
                    {
                        dataWriter.WriteAttributeString("canUnlock", "true");
                    }
                    if (type != null && type.Length > 0)
                    {
                        dataWriter.WriteAttributeString("type", type);
                    }
                    if (!hardFailureIfFormShown)
                    {
                        dataWriter.WriteAttributeString("hardFailureIfFormShown", "false");
                    }
                    if (eulaAddress != null)
                    {
                        dataWriter.WriteAttributeString("eulaAddress", Toolbox.XmlEncode(eulaAddress));
                    }
                    if (requireAdminOnFirstRun != AdminRunRequirement.ApplicationsAndServices)
                    {
                        dataWriter.WriteAttributeString("requireAdmin", ((int)requireAdminOnFirstRun).ToString());
                    }
                    if (!demandAuthenticationForWeb)
                    {
                        dataWriter.WriteAttributeString("demandCredentials", "false");
                    }
                    if (!disallowImpersonationForWeb)
                    {
                        dataWriter.WriteAttributeString("disallowImpersonation", "false");
                    }
                    if (secureStorageRequirement != SecureStorageRequirement.Required)
                    {
                        dataWriter.WriteAttributeString("secureStorageRequirement", ((int)secureStorageRequirement).ToString());
                    }
                    dataWriter.WriteEndElement();

                    serialNumberInfo.WriteToXml(dataWriter, mode);
                    foreach (Limit limit in limits)
                    {
                        // A limit that refuses to save stops the write and returns false, with
                        // elements left open.
                        if (!limit.SaveToXml(dataWriter, mode))
                        {
                            return false;
                        }
                    }
                    values.WriteToXml(dataWriter, "Values");
                    if (comments != null && comments.Length > 0)
                    {
                        dataWriter.WriteStartElement("Comments");
                        dataWriter.WriteCData(comments);
                        dataWriter.WriteEndElement();
                    }
                    resources.WriteToXml(dataWriter, mode);

                    if (writer != dataWriter)
                    {
                        dataWriter.WriteEndElement();
                        if (dirty && key == null)
                        {
                            throw new SecureLicenseException("E_CannotSaveEncryptedWithoutKey");
                        }

                        string xml = buffer.ToString();
                        // When nothing changed and cipher text is cached, the old text is reused,
                        // so an unchanged license keeps the same Data content and IV.
                        if (dirty || encryptedData == null)
                        {
                            if (key != null)
                            {
                                byte[] data = Encoding.UTF8.GetBytes(xml);
                                using (Rijndael cipher = new RijndaelManaged())
                                {
                                    cipher.Key = key;
                                    // A new IV for each encryption is stored in clear after marker
                                    // byte 255. With PKCS7 padding, 48 bytes of plain text become
                                    // 64 bytes of cipher text, for 81 bytes in total before
                                    // scrambling.
                                    cipher.GenerateIV();
                                    using (MemoryStream stream = new MemoryStream())
                                    {
                                        data = cipher.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                                        byte[] iv = cipher.IV;
                                        cipher.Clear();
                                        stream.WriteByte(255);
                                        stream.Write(iv, 0, iv.Length);
                                        stream.Write(data, 0, data.Length);
                                        data = stream.ToArray();
                                        SharedToolbox.Scramble(data);
                                    }
                                }

                                // Wrap the encoded data on lines of 80 characters
                                string encoded = Convert.ToBase64String(data);
                                StringBuilder builder = new StringBuilder(encoded.Length);
                                // A 200-character string becomes lines of 80, 80 and 40
                                // characters, each preceded by CRLF and three tabs.
                                // Convert.FromBase64String in DecryptData skips this whitespace.
                                for (int offset = 0; offset < encoded.Length; offset += 80)
                                {
                                    builder.Append("\r\n\t\t\t");
                                    builder.Append(encoded, offset, Math.Min(encoded.Length - offset, 80));
                                }
                                builder.Append("\r\n\t\t");
                                encryptedData = builder.ToString();
                                dirty = false;
                            }
                        }

                        writer.WriteStartElement("Data");
                        writer.WriteString(encryptedData);
                        writer.WriteEndElement();
                    }
                }
            }
            else
            {
                // Properties that were never decrypted cannot be rewritten, so the original cipher
                // text is kept.
                writer.WriteStartElement("Data");
                writer.WriteString(encryptedData);
                writer.WriteEndElement();
            }

            foreach (string name in classes)
            {
                writer.WriteStartElement("Class");
                writer.WriteAttributeString("name", name);
                writer.WriteEndElement();
            }

            if (mode == LicenseSaveType.Normal)
            {
                metaValues.WriteToXml(writer, "MetaValues");
                registrationInfo.WriteToXml(writer, "RegistrationInfo");
                editorState.WriteToXml(writer, "EditorState");
            }
            writer.WriteEndElement();

            // A license still dirty after writing, for example one written in plain form without a
            // key, drops its cache. SignatureCheck mode leaves the dirty flag alone so a later
            // Normal save still encrypts.
            if (dirty)
            {
                encryptedData = null;
            }
            if (mode != LicenseSaveType.SignatureCheck)
            {
                dirty = false;
            }
            return true;
        }

        /// <summary>
        /// Parses the string as an element fragment with entity resolution off. No key is passed,
        /// so an encrypted part stays encrypted.
        /// </summary>
        public void LoadFromXmlString(string xml)
        {
            XmlTextReader reader = new XmlTextReader(xml, XmlNodeType.Element, null);
            reader.XmlResolver = null;
            ReadFromXml(reader, null);
            reader.Close();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public string ToXmlString(byte[] key)
        {
            StringWriter buffer = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(buffer);
            writer.Formatting = Formatting.Indented;
            writer.IndentChar = '\t';
            writer.Indentation = 1;
            WriteToXml(writer, LicenseSaveType.Normal, key);
            writer.Close();
            return buffer.ToString();
        }

        public string ToXmlString()
        {
            return ToXmlString(null);
        }
        #endregion

        /// <summary>
        /// Uses type when it has text, otherwise licenseId. With type "Trial" and serial "X-1",
        /// this gives "Trial (X-1)". An encrypted license gives "Trial (Still Encrypted)" without
        /// touching decrypted members.
        /// </summary>
        public override string ToString()
        {
            string name = type == null || type.Trim().Length == 0 ? licenseId : type;
            if (isStillEncrypted)
            {
                return string.Format("{0} (Still Encrypted)", name);
            }
            // Falls back to the serial prefix, and shows the name alone when both are null.
            string serial = SerialNumber == null ? SerialNumberInfo.Prefix : SerialNumber;
            if (serial == null)
            {
                return name;
            }
            return string.Format("{0} ({1})", name, serial);
        }

        /// <summary>
        /// Freezes the license, its collections, serial info, owning file and each limit. The
        /// recorded ticks are what Validate later requires to be non-zero.
        /// </summary>
        void IChange.MakeReadOnly()
        {
            isReadOnly = true;
            readOnlyTicks = DateTime.Now.Ticks;
            classes.MakeReadOnly();
            ((IChange)values).MakeReadOnly();
            resources.MakeReadOnly();
            ((IChange)serialNumberInfo).MakeReadOnly();
            if (owningFile != null)
            {
                owningFile.MakeReadOnly();
            }
            limits.MakeReadOnly();
            foreach (Limit limit in limits)
            {
                limit.MakeReadOnly();
            }
        }

        #region Internal Methods
        /// <summary>
        /// Throws E_LicenseReadOnly once the license is read-only, and E_LicenseStillEncrypted when
        /// encrypted data is not allowed. On success it marks the license dirty, even if the caller
        /// then finds the value unchanged.
        /// </summary>
        internal void CheckWritable(bool allowEncrypted)
        {
            if (suppressChanges)
            {
                return;
            }
            if (isReadOnly)
            {
                throw new SecureLicenseException("E_LicenseReadOnly");
            }
            if (isStillEncrypted && !allowEncrypted && !suppressChanges)
            {
                throw new SecureLicenseException("E_LicenseStillEncrypted");
            }
            dirty = true;
        }

        internal void EnsureWritable()
        {
            CheckWritable(false);
        }

        /// <summary>
        /// Asks the current validation context, if any, to bring this license into a usable state,
        /// ignoring any error it raises. The license must be decrypted afterwards, or
        /// E_LicenseStillEncrypted is thrown.
        /// </summary>
        private void EnsureDecrypted()
        {
            if (isStillEncrypted)
            {
                try
                {
                    if (LicenseValidator.CurrentContext != null)
                    {
                        LicenseValidator.CurrentContext.EnsureLicenseState(this);
                    }
                }
                catch (Exception)
                {
                }
                if (isStillEncrypted)
                {
                    throw new SecureLicenseException("E_LicenseStillEncrypted");
                }
            }
        }

        /// <summary>
        /// Starts a keep-alive thread only for a cached license, and only when none is running.
        /// </summary>
        public void Flush()
        {
            if (_isCached && keepAliveThread == null)
            {
                keepAliveThread = new Thread(new ThreadStart(KeepAliveWorker));
                keepAliveThread.Start();
            }
        }

        /// <summary>
        /// Clears the field under SyncRoot, so Flush can start a new thread later and OnShutdown
        /// does not see a finished one.
        /// </summary>
        private void KeepAliveWorker()
        {
            lock (LicenseValidator.SyncRoot)
            {
                keepAliveThread = null;
            }
        }

        /// <summary>
        /// Saving goes through the owning file, which must be set; nothing is saved when the
        /// license is clean and force is false.
        /// </summary>
        internal void SaveOnValid(LicenseContext context, bool force)
        {
            if (dirty || force)
            {
                owningFile.SaveOnValid(context, true);
            }
        }

        /// <summary>
        /// Returns null and clears the signature when called from outside this assembly. Otherwise
        /// it looks up sharedStates by licenseId, storing a new entry there when none exists or
        /// reset is true.
        /// </summary>
        private Hashtable GetSharedState(bool reset)
        {
            if (!Check.CheckCalledByThisAssembly())
            {
                signature = null;
                return null;
            }

            if (sharedState == null)
            {
                string id = licenseId;
                object existing = sharedStates[id];
                if (existing == null || reset)
                {
                    sharedStates[id] = new object();
                }
                else
                {
                    sharedState = existing as Hashtable;
                }
            }
            return sharedState;
        }

        /// <summary>
        /// Replaces each NUL character with an underscore; "a\0b" becomes "a_b".
        /// </summary>
        private string SanitizeName(string name)
        {
            return name.Replace('\0', '_');
        }

        /// <summary>
        /// Opens the user or machine isolated store for this assembly. It lists "*.test" directory
        /// names to confirm the store is usable, and returns null on any exception.
        /// </summary>
        private IsolatedStorageFile GetIsolatedStorage(bool userStore)
        {
            IsolatedStorageFile store = null;
            try
            {
                if (userStore)
                {
                    store = IsolatedStorageFile.GetUserStoreForAssembly();
                }
                else
                {
                    store = IsolatedStorageFile.GetMachineStoreForAssembly();
                }
                store.GetDirectoryNames("*.test");
                return store;
            }
            catch
            {
                return null;
            }
        }

        private string GetRegistryPath()
        {
            return SharedToolbox.Decode("FBSGJNER\\KURB VAP\\Yvprafrf\\") + LicenseId;
        }

        /// <summary>
        /// Requires a caller from this assembly before clearing the shared runtime state for this
        /// licenseId.
        /// </summary>
        internal void ResetRuntimeState()
        {
            Check.CalledByAssembly(typeof(SecureLicense).Assembly);
            RuntimeState.Clear();
        }
        #endregion

        #region Limits
        /// <summary>
        /// Finds a limit by name and returns its monitor, or null when the name is missing or the
        /// limit is not a TimeLimit.
        /// </summary>
        public TimeLimitMonitor GetTimeLimit(string name)
        {
            TimeLimit limit = Limits[name] as TimeLimit;
            if (limit == null)
            {
                return null;
            }
            return limit.GetMonitor();
        }

        /// <summary>
        /// Returns the monitor of the first TimeLimit the type search finds, or null when there is
        /// none.
        /// </summary>
        public TimeLimitMonitor GetFirstTimeLimit()
        {
            TimeLimit limit = Limits.FindLimitByType(typeof(TimeLimit), true) as TimeLimit;
            if (limit == null)
            {
                return null;
            }
            return limit.GetMonitor();
        }

        /// <summary>
        /// Finds a limit by name and returns its use monitor, or null when the name is missing or
        /// the limit is not a UseLimit.
        /// </summary>
        public UseLimitInfo GetUseLimit(string name)
        {
            UseLimit limit = Limits[name] as UseLimit;
            if (limit == null)
            {
                return null;
            }
            return limit.GetUseMonitor();
        }

        public UseLimitInfo GetFirstUseLimit()
        {
            UseLimit limit = Limits.FindLimitByType(typeof(UseLimit), true) as UseLimit;
            if (limit == null)
            {
                return null;
            }
            return limit.GetUseMonitor();
        }

        /// <summary>
        /// On Add, the shared child handler is subscribed to the new element; on Remove, it is
        /// unsubscribed; other actions do nothing. Elements are cast to IChange, so they must
        /// implement it.
        /// </summary>
        public void AttachChangeBubbler(ChangedEventArgs args)
        {
            IChange item = args.Element as IChange;
            if (args.Action == CollectionChangeAction.Add)
            {
                if (childChangedHandler == null)
                {
                    childChangedHandler = new ActivationHandler(OnChildChanged);
                }
                item.Changed += childChangedHandler;
                return;
            }
            if (args.Action == CollectionChangeAction.Remove)
            {
                item.Changed -= childChangedHandler;
            }
        }
        #endregion

        #region Flags
        /// <summary>
        /// True only when every bit of the flag is set in serialData[0]. With byte 0x05, flag 0x04
        /// is true and flag 0x06 is false. It is false when no serial or serial data exists.
        /// </summary>
        public bool HasFlag(AccessFlags flag)
        {
            EnsureDecrypted();
            if (serialNumberInfo.SerialNumber == null || serialData == null)
            {
                return false;
            }
            return (serialData[0] & (int)flag) == (int)flag;
        }

        /// <summary>
        /// A name's position in FlagNames gives its bit; position 2 checks 1&lt;&lt;2 = 4. Names
        /// not in the list return false.
        /// </summary>
        public bool HasFlagByName(string name)
        {
            EnsureDecrypted();
            int index = serialNumberInfo.FlagNames.IndexOf(name);
            if (index == -1)
            {
                return false;
            }
            return HasFlag((AccessFlags)(1 << index));
        }
        #endregion

        /// <summary>
        /// Delegates to Toolbox.OpenStream, which receives the path by reference.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Stream OpenLicenseStream(ref string path)
        {
            return Toolbox.OpenStream(ref path, null);
        }

        /// <summary>
        /// An empty list or a "*" entry allows any type. Otherwise the name must match an entry
        /// exactly, so list {"A.B"} rejects "A.C".
        /// </summary>
        public bool IsComponentAllowed(string name)
        {
            return classes.Count == 0 || classes.Contains("*") || classes.Contains(name);
        }

        /// <summary>
        /// Stores the unkeyed XML under "SecureLicense", which the private deserialization
        /// constructor reads back.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("SecureLicense", ToXmlString());
        }

        /// <summary>
        /// Runtime state kept for a license, with the time of its last use.
        /// </summary>
        private sealed class RuntimeStateEntry
        {
            /// <summary>
            /// Shared by every instance with the same licenseId; Limit code and this assembly reach
            /// it through RuntimeState.
            /// </summary>
            public Hashtable State = new Hashtable();
            /// <summary>
            /// Updated on each RuntimeState access and compared with the idle timeout when the
            /// table is pruned.
            /// </summary>
            public DateTime LastAccess = DateTime.UtcNow;
        }
    }
}
