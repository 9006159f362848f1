/*
 * Keeps one license's settings, limits, serial number and per-license persistent store, and moves
 * them between XML and memory. LoadFromXml reads the outer License element and, given a secret,
 * decrypts the Data block with Rijndael before ReadData fills the fields. WriteXml does the
 * reverse and encrypts again only when dataChanged is set. Every edit made through the properties
 * or child collections passes through OnChanged, which sets dataChanged and drops the cached
 * ciphertext. Validate picks and checks a serial number, then runs the limits inside the scope
 * from AcquireAdminScope. Limits keep their values through GetSecureValue and SaveSecureValue;
 * FlushStorage writes those values out on dispose, on shutdown or from the watchdog thread.
 */
namespace ZaltaVex.Licensing.Ui {
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;
	using System.IO.IsolatedStorage;
	using System.Runtime.InteropServices;
	using System.Runtime.Serialization;
	using System.Runtime.Serialization.Formatters.Binary;
	using System.Security.Cryptography;
	using System.Security.Permissions;
	using System.Security.Principal;
	using System.Text;
	using System.Threading;
	using System.Web;
	using System.Windows.Forms;
	using System.Xml;
	using Microsoft.Win32;

	/// <summary>
	/// Represents a signed license together with its limits, values, serial number
	/// and the secure storage used to track its state.
	/// </summary>
	[Serializable, ComVisible(true)]
	internal sealed class SecureLicense : License, ISerializable, IChange {

		/// <summary>
		/// Subscribers of IChange.Changed. They are added and removed under lock(this). OnChanged
		/// invokes them after it has updated the dirty state.
		/// </summary>
		LicenseChangedHandler changed;
		/// <summary>
		/// Created once, on the first Add seen by UpdateChangeSubscription. The same delegate is
		/// then used both to subscribe to child items and to unsubscribe from them.
		/// </summary>
		LicenseChangedHandler childChangedHandler;
		/// <summary>
		/// Held in a field so that Dispose and OnShutdown can detach the very delegate that the
		/// constructor attached to the three shutdown events.
		/// </summary>
		EventHandler shutdownHandler;

		/// <summary>
		/// Length of the Rijndael IV in bytes. DecryptData reads the IV from bytes 1 to 16 of the
		/// Data payload, after a one-byte header. SerializeStore and DeserializeStore take their IV
		/// from the first 16 bytes of their key material.
		/// </summary>
		private const int IvLength = 16;

		/// <summary>
		/// Formatted Base64 text of the Data element. Null means WriteXml must build it again from
		/// the fields on the next complete save made with a secret.
		/// </summary>
		private string            encryptedData;
		/// <summary>
		/// Starts true, so a new license is encrypted on its first save. It is cleared after a load
		/// or a save, and set by CheckWritable and OnChanged.
		/// </summary>
		private bool              dataChanged = true;
		/// <summary>
		/// While this list has items, OnChanged treats every change as a change to the encrypted
		/// data, whatever property it bubbled from.
		/// </summary>
		internal System.Collections.ArrayList pendingItems;
		/// <summary>
		/// Decoded data of the serial number last passed to the private Validate. Byte 0 holds the
		/// flag bits read by HasFlag. After it come groups of four bytes, each of which may extend
		/// one limit.
		/// </summary>
		private byte[]            serialData;
		/// <summary>
		/// Set by SaveSecureValue and cleared by FlushStorage. Dispose flushes when it is set and
		/// only detaches the shutdown handlers when it is not.
		/// </summary>
		private bool              storageDirty;
		internal bool             isDirty;
		private string            keyName;
		/// <summary>
		/// Defaults to CurrentVersion. LoadFromXml overwrites it straight from the version
		/// attribute, without the range check the Version setter applies.
		/// </summary>
		private Version           version = CurrentVersion;
		private string            signature;
		private string            comments;
		internal LicenseFile      licenseFile;

		/// <summary>
		/// A fresh GUID in "N" format, 32 hex digits with no hyphens. It keys the static caches,
		/// the store names and the registry paths. A store that has already been loaded is not
		/// loaded again when the id changes.
		/// </summary>
		private string            licenseId = Guid.NewGuid ().ToString ("N");
		private LimitCollection   limits;
		private StringCollection  classes;
		private LicenseValuesDictionary values;
		private LicenseValuesDictionary metaValues;
		private LicenseValuesDictionary editorState = new LicenseValuesDictionary ();
		private LicenseValuesDictionary registrationInfo;
		private LicenseResourceCollection resources;
		private string            eulaAddress;
		private string            licenseType;
		/// <summary>
		/// These defaults match the ones ReadData restores before it parses, and WriteXml writes a
		/// Properties attribute only when a value differs from them.
		/// </summary>
		private AdminRequirement  requiredAdmin = AdminRequirement.None;
		private bool              demandAuthentication = true;
		private bool              forceLocalMachine;
		private bool              isAdmin;
		private bool              disallowImpersonation = true;
		private SecureStorageRequirement secureStorage = SecureStorageRequirement.Required;
		private SerialNumberInfo  serialInfo;
		private bool              canUnlock;
		private bool              hardFailureIfFormShown = true;
		private bool              isEncrypted;
		private bool              isTemplate;
		private bool              loading;
		/// <summary>
		/// Background thread started by StartWatchdog. It sets this back to null once it has
		/// flushed. OnShutdown aborts it only while it is blocked.
		/// </summary>
		private Thread            watchdogThread;
		/// <summary>
		/// Cached result of StorageScope.Any: the machine store when one can be had, otherwise the
		/// user store. A null result is not cached, so it is tried again on each call.
		/// </summary>
		private Hashtable         defaultStore;
		/// <summary>
		/// The CacheEntry this instance found or created in cacheEntries. It is looked up only on
		/// the first access to CachedValues.
		/// </summary>
		private CacheEntry        cacheEntry;
		/// <summary>
		/// Shared by every instance in the AppDomain and keyed by license id. Instances with the
		/// same id therefore share one set of cached values.
		/// </summary>
		private static Hashtable  cacheEntries = new Hashtable ();
		/// <summary>
		/// Keyed by the license id for machine stores and by "user::" plus the id for user stores.
		/// It holds the loaded Hashtable, or a plain object marking a load that returned null.
		/// </summary>
		private static Hashtable  storeCache = new Hashtable ();
		private bool              isReadOnly;
		/// <summary>
		/// Set by MakeReadOnly. While it is zero, Validate always returns Invalid and
		/// WriteRegistryStore writes nothing.
		/// </summary>
		private long              readOnlyTicks;
		private Hashtable         machineStore;
		private Hashtable         userStore;
		/// <summary>
		/// Set when a serial number other than the current one passes validation.
		/// IsSerialChangePending reads it, and the public Validate uses it to decide whether to
		/// save the serial number.
		/// </summary>
		private bool              serialChanged;
		private bool              forceTemplate;
		/// <summary>
		/// True only while the public Validate runs. During that time OnChanged counts every change
		/// as a change to the data.
		/// </summary>
		private bool              validating;

		/// <summary>
		/// Bytes that must lead the decrypted Data payload. DecryptData returns null when they do
		/// not match.
		/// </summary>
		private static readonly byte[] RootTag = { 60, 82, 111, 111, 116, 62 };

		/// <summary>
		/// MinimumVersion, SupportedVersions and CurrentVersion all hold this one Version, so the
		/// Version setter accepts only a value equal to it.
		/// </summary>
		internal static readonly Version MinimumVersion = new Version (3, 0);
		internal static readonly Version[] SupportedVersions = { MinimumVersion };
		public static readonly Version CurrentVersion = MinimumVersion;

		#region Events
		/// <summary>
		/// The add and remove accessors lock on the instance, so two threads subscribing at once
		/// cannot lose a handler when the delegate is combined.
		/// </summary>
		event LicenseChangedHandler IChange.Changed {
			add {
				lock (this) {
					changed += value;
				}
			}
			remove {
				lock (this) {
					changed -= value;
				}
			}
		}

		/// <summary>
		/// Names the property, pushes the collection that changed onto Source so listeners can
		/// follow the path, and then goes through OnChanged. When no handler is attached, nothing
		/// happens at all, not even dirty marking.
		/// </summary>
		private void RaiseCollectionChanged (object o, string property, object index, CollectionChangeAction action) {
			if (changed != null) {
				LicenseChangeArgs args = new LicenseChangeArgs (property, this, index, action);
				args.Source.Push (o);
				OnChanged (args);
			}
		}
		/// <summary>
		/// Returns at once while loading, so decrypting does not mark the license dirty. Outside
		/// validation, the names listed below do not clear the ciphertext, because WriteXml keeps
		/// them as outer attributes or elements, not inside Data. For example, a change to Values
		/// clears encryptedData, so the next complete save encrypts again.
		/// </summary>
		private void OnChanged (LicenseChangeArgs args) {
			if (loading) return;
			if (validating || (pendingItems != null && pendingItems.Count > 0)) {
				dataChanged = true;
				encryptedData = null;
			} else {
				switch (args.BubbledFrom) {
				case "EditorState":
				case "MetaValues":
				case "RegistrationInfo":
				case "Signature":
				case "IsNew":
				case "KeyName":
					break;
				default:
					dataChanged = true;
					encryptedData = null;
					break;
				}
			}
			// Listeners are told after the dirty state has been updated, and they are told of the
			// excluded names as well.
			if (changed != null) changed (this, args);
		}
		private void RaisePropertyChanged (string property) {
			if (changed != null) {
				OnChanged (new LicenseChangeArgs (property, this));
			}
		}

		/// <summary>
		/// Discards the cached encrypted data so that it is generated again when the license is saved.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ClearEncryptedData () { encryptedData = null; }
		#endregion

		#region Initialization/Loading
		/// <summary>
		/// Creates a new <see cref="SecureLicense"/> object.
		/// </summary>
		public SecureLicense () {
			// Initialize must run first, because it creates the collections and serial info that
			// every property and handler below uses.
			Initialize ();
			shutdownHandler = OnShutdown;
			// DomainUnload occurs when the AppDomain shuts down, ProcessExit for default AppDomain. Use both events to ensure cleanup occurs
			AppDomain.CurrentDomain.DomainUnload += shutdownHandler;
			AppDomain.CurrentDomain.ProcessExit += shutdownHandler;
			// ApplicationExit covers Windows Forms hosts. All three events lead to OnShutdown,
			// which detaches itself so that it runs only once.
			Application.ApplicationExit += shutdownHandler;
		}

		/// <summary>
		/// Creates each child collection and wires its Changed event to a handler that tags the
		/// change with a property name. The license is passed to the LimitCollection as both of its
		/// constructor arguments.
		/// </summary>
		private void Initialize () {
			limits = new LimitCollection (this, this);
			limits.Initialize ();
			limits.Changed += OnLimitsChanged;
			values = new LicenseValuesDictionary();
			values.Changed += OnValuesChanged;
			metaValues = new LicenseValuesDictionary ();
			metaValues.Changed += OnMetaValuesChanged;
			registrationInfo = new LicenseValuesDictionary ();
			registrationInfo.Changed += OnRegistrationInfoChanged;
			classes = new StringCollection ();
			classes.Changed += OnClassesChanged;
			resources = new LicenseResourceCollection ();
			resources.Changed += OnResourcesChanged;
			// The serial info raises full LicenseChangeArgs through IChange, not collection args,
			// so it gets its own handler that only pushes the sender.
			serialInfo = new SerialNumberInfo (this);
			((IChange) serialInfo).Changed += OnSerialNumberChanged;
		}

		/// <summary>
		/// Pushes the serial info as the source and forwards the change. The BubbledFrom value that
		/// OnChanged tests is therefore decided by the args the serial info built.
		/// </summary>
		private void OnSerialNumberChanged (object sender, LicenseChangeArgs args) {
			args.Source.Push (sender);
			OnChanged (args);
		}

		private void OnRegistrationInfoChanged (object o, CollectionChangedArgs args) { RaiseCollectionChanged (o, "RegistrationInfo", args.Index, args.Action); }

		/// <summary>
		/// EnsureWritable runs first, so adding a limit to a read-only or still-encrypted license
		/// throws before any listener hears of it. UpdateChangeSubscription then subscribes to the
		/// limit itself, so edits inside it bubble up too.
		/// </summary>
		private void OnLimitsChanged (object o, CollectionChangedArgs args) {
			EnsureWritable ();
			RaiseCollectionChanged (o, "Limits", args.Index, args.Action);
			UpdateChangeSubscription (args);
		}

		/// <summary>
		/// Handles changes raised inside limits and resources, which UpdateChangeSubscription
		/// subscribed to. The child is pushed onto Source before the change is forwarded.
		/// </summary>
		private void OnChildChanged (object sender, LicenseChangeArgs args) { args.Source.Push (sender); OnChanged (args); }

		private void OnMetaValuesChanged (object o, CollectionChangedArgs args) { RaiseCollectionChanged (o, "MetaValues", args.Index, args.Action); }

		private void OnValuesChanged (object o, CollectionChangedArgs args) { RaiseCollectionChanged (o, "Values", args.Index, args.Action); }

		private void OnClassesChanged (object o, CollectionChangedArgs args) { RaiseCollectionChanged (o, "Classes", args.Index, args.Action); }

		/// <summary>
		/// Follows the same order as OnLimitsChanged: check that the license is writable, notify,
		/// then subscribe to the added resource or unsubscribe from the removed one.
		/// </summary>
		private void OnResourcesChanged (object o, CollectionChangedArgs args) {
			EnsureWritable ();
			RaiseCollectionChanged (o, "Resources", args.Index, args.Action);
			UpdateChangeSubscription (args);
		}

		/// <summary>
		/// Disposes of the resources acquired by the <see cref="SecureLicense"/>
		/// object, including its Limit objects.
		/// </summary>
		public override void Dispose () {
			// Works under the validator's global lock. It tries the limits lock once, and gives up
			// on disposing the limits when the lock is busy, unless the process is exiting.
			bool lockTaken;
			lock (LicenseValidator.SyncRoot)
			{
				lockTaken = limits.TryLock ();
				// During process exit it spins until the limits lock is taken, so the limits are
				// always disposed before the process ends.
				if (!lockTaken && LicenseValidator.ProcessExiting) {
					while (!lockTaken) {
						lockTaken = limits.TryLock ();
					}
				}
				// Clears the read-only flag and the signature, disposes each limit and empties the
				// collection. GC.SuppressFinalize is called only on this path.
				if (lockTaken) {
					isReadOnly = false;
					signature = null;
					foreach (Limit lim in limits) {
						lim.Dispose ();
					}
					limits.Clear ();
					GC.SuppressFinalize (this);
				}
			}
			// With no unsaved store values the shutdown handlers are detached. Otherwise the store
			// is flushed and the handlers stay attached; because FlushStorage clears storageDirty,
			// a later OnShutdown only detaches them.
			if (!storageDirty) {
				AppDomain.CurrentDomain.DomainUnload -= shutdownHandler;
				AppDomain.CurrentDomain.ProcessExit -= shutdownHandler;
				Application.ApplicationExit -= shutdownHandler;
			} else {
				FlushStorage (false);
			}
		}

		/// <summary>
		/// Detaches from all three events first, because several of them can fire for one shutdown.
		/// </summary>
		private void OnShutdown (object sender, EventArgs args) {
			AppDomain.CurrentDomain.DomainUnload -= shutdownHandler;
			AppDomain.CurrentDomain.ProcessExit -= shutdownHandler;
			Application.ApplicationExit -= shutdownHandler;
			lock (LicenseValidator.SyncRoot) {
				// The watchdog waits on the same SyncRoot this method holds, so it is found in
				// WaitSleepJoin and aborted, and the flush happens on this thread instead.
				if (watchdogThread != null && watchdogThread.ThreadState == System.Threading.ThreadState.WaitSleepJoin) {
					watchdogThread.Abort ();
				}
			}
			// Flushes outside the lock. FlushStorage returns at once when nothing is pending.
			FlushStorage (false);
		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the name of the key used to sign the license, the corresponding public key
		/// of which is used to verify the license.
		/// </summary>
		public string KeyName {
			get { return keyName; }
			set {
				// Passing true allows the key name to be changed while the data is still
				// encrypted, since it is an outer attribute. A read-only license still throws.
				CheckWritable (true);
				if (keyName != value) {
					keyName = value;
					RaisePropertyChanged ("KeyName");
				}
			}
		}

		/// <summary>
		/// Gets or sets the Base64 string of the signature for the license.
		/// </summary>
		public string Signature {
			get { return signature; }
			// The setter has no writability check. A non-null value also raises IsNew. Neither
			// name clears the ciphertext in OnChanged.
			set {
				if (signature != value) {
					signature = value;
					RaisePropertyChanged ("Signature");
					if (signature != null) {
						RaisePropertyChanged ("IsNew");
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the version of the license format to use for the license.
		/// </summary>
		public Version Version {
			get { return version; }
			set {
				EnsureWritable ();
				// Only values between MinimumVersion and CurrentVersion pass. Since both are 3.0,
				// any other version throws E_InvalidVersion.
				if (value < MinimumVersion || value > CurrentVersion) {
					throw new SecureLicenseException ("E_InvalidVersion", CurrentVersion);
				}
				if (version != value) {
					version = value;
					RaisePropertyChanged ("Version");
				}
			}
		}

		/// <summary>
		/// Gets or sets a string containing developer comments on this license.
		/// </summary>
		public string Comments {
			get { return comments; }
			set {
				EnsureWritable ();
				if (comments != value) {
					comments = value;
					RaisePropertyChanged ("Comments");
				}
			}
		}

		/// <summary>
		/// The file manager object that this license is attached to.
		/// </summary>
		public LicenseFile LicenseFile { get { return licenseFile; } }
		
		/// <summary>
		/// Gets or Sets the Name property in <see cref="RegistrationInfo"/>.  Refers to the name of the user.
		/// </summary>
		public string Name {
			// Stored in RegistrationInfo, which is written outside Data and only in
			// SaveMode.Complete, so a change here leaves the cached ciphertext in place.
			get { return RegistrationInfo ["Name"]; }
			set { RegistrationInfo ["Name"] = value; }
		}
		
		/// <summary>
		/// Gets or Sets the Organization property in the <see cref="RegistrationInfo"/>.
		/// </summary>
		public string Organization {
			get { return RegistrationInfo ["Organization"]; }
			set { RegistrationInfo ["Organization"] = value; }
		}

		/// <summary>
		/// Gets or sets the unique identifier of the license.
		/// </summary>
		public string LicenseId {
			get { return licenseId; }
			set {
				EnsureWritable ();
				if (licenseId != value) {
					// Null is rejected only when it differs from the current value. The check
					// comes after EnsureWritable, which has already marked the data as changed.
					if (value == null) throw new ArgumentNullException ("LicenseId", Localizer.GetString ("E_PropertyCannotBeNull", new object [] { "LicenseId" }));
					licenseId = value;
					RaisePropertyChanged ("LicenseId");
				}
			}
		}

		/// <summary>
		/// Read-only reference to the license key, which is the XML representation of the <see cref="SecureLicense"/> object.
		/// </summary>
		public override string LicenseKey { get { if (licenseFile == null) return ToXmlString (); else return licenseFile.GetLicenseKey (); } }

		/// <summary>
		/// The collection of Limits attached to this license.
		/// </summary>
		public LimitCollection Limits {
			get {
				// EnsureDecrypted asks the active validation context to decrypt, and throws
				// E_LicenseStillEncrypted if the data is still encrypted afterwards. Values,
				// Resources, LicenseType, SecureStorage, SerialNumber and CanUnlock share this
				// rule.
				EnsureDecrypted ();
				return limits;
			}
		}
		
		/// <summary>
		/// Gets the collection of component names covered by this license.
		/// </summary>
		public StringCollection Classes { get { return classes; } }
		
		/// <summary>
		/// Gets the dictionary of name/value pairs assigned to this license.
		/// </summary>
		public LicenseValuesDictionary Values {
			get {
				EnsureDecrypted ();
				return values;
			}
		}

		/// <summary>
		/// Gets the dictionary of meta values stored with this license.
		/// </summary>
		public LicenseValuesDictionary MetaValues { get { return metaValues; } }

		[EditorBrowsable(EditorBrowsableState.Never)]
		public LicenseValuesDictionary EditorState { get { return editorState; } }

		/// <summary>
		/// Gets the dictionary of name/value pairs used to store user/registration info.
		/// </summary>
		public LicenseValuesDictionary RegistrationInfo { get { return registrationInfo; } }

		/// <summary>
		/// Gets the collection of resources embedded in the license.
		/// </summary>
		public LicenseResourceCollection Resources {
			get {
				EnsureDecrypted ();
				return resources;
			}
		}

		/// <summary>
		/// Gets or sets the address of the license agreement.
		/// </summary>
		public string EulaAddress {
			get { return eulaAddress; }
			set {
				EnsureWritable ();
				if (eulaAddress != value) {
					// The address is checked before it is stored, so the field is only assigned
					// after ValidateUrl has returned.
					ClipboardService.ValidateUrl (value, true);
					eulaAddress = value;
					RaisePropertyChanged ("EulaAddress");
				}
			}
		}

		/// <summary>
		/// Gets or sets the name of the license's type.
		/// </summary>
		public string LicenseType {
			get {
				EnsureDecrypted ();
				return licenseType;
			}
			set {
				EnsureWritable ();
				if (licenseType != value) {
					licenseType = value;
					// The change is reported under the name "Type", not "LicenseType". Listeners
					// that match on the name must use the reported one; RequiredAdmin,
					// SecureStorage and CanUnlock likewise report names of their own.
					RaisePropertyChanged ("Type");
				}
			}
		}

		/// <summary>
		/// Gets or sets whether administrator credentials are required when the license is first used.
		/// </summary>
		public AdminRequirement RequiredAdmin {
			get { return requiredAdmin; }
			set {
				EnsureWritable ();
				if (requiredAdmin != value) {
					requiredAdmin = value;
					RaisePropertyChanged ("RequiredAdminOnFirstRun");
				}
				requiredAdmin = value;
			}
		}

		/// <summary>
		/// Gets or sets whether credentials are demanded from web users when administrator rights are required.
		/// </summary>
		public bool DemandAuthenticationForWeb {
			get { return demandAuthentication; }
			set {
				EnsureWritable ();
				if (demandAuthentication != value) {
					demandAuthentication = value;
					RaisePropertyChanged ("DemandAuthenticationForWeb");
				}
			}
		}

		/// <summary>
		/// Gets or sets whether a web user that is not an administrator may not continue under the process identity.
		/// </summary>
		public bool DisallowImpersonationForWeb {
			get { return disallowImpersonation; }
			set {
				EnsureWritable ();
				if (disallowImpersonation != value) {
					disallowImpersonation = value;
					RaisePropertyChanged ("DisallowImpersonationForWeb");
				}
			}
		}

		/// <summary>
		/// Gets or sets the requirement of the license on the availability of secure storage (isolated storage or registry).
		/// Default value is <see cref="SecureStorageRequirement.Required"/>.
		/// </summary>
		public SecureStorageRequirement SecureStorage {
			get {
				EnsureDecrypted ();
				return secureStorage;
			}
			set {
				EnsureWritable ();
				if (secureStorage != value) {
					secureStorage = value;
					RaisePropertyChanged ("FailOnNoSecureStorage");
				}
			}
		}

		/// <summary>
		/// Read-only reference to the <see cref="SerialNumberInfo"/> object containing information about the 
		/// current serial number on the license. 
		/// </summary>
		public SerialNumberInfo SerialNumber {
			get {
				EnsureDecrypted ();
				return serialInfo;
			}
		}

		/// <summary>
		/// A shortcut to <see cref="SerialNumberInfo.SerialNumber"/>.
		/// </summary>
		public string SerialNumberValue {
			get {
				EnsureDecrypted ();
				return serialInfo.SerialNumber;
			}
			set {
				// No writability check here. The serial info receives the value directly and
				// raises its own change, which reaches OnChanged through OnSerialNumberChanged.
				serialInfo.SerialNumber = value;
			}
		}

		/// <summary>
		/// Gets or sets whether the serial number can be used to unlock a locked or expired license.
		/// </summary>
		public bool CanUnlock	{
			get {
				EnsureDecrypted ();
				return canUnlock;
			}
			set {
				EnsureWritable ();
				if (canUnlock != value) {
					canUnlock = value;
					RaisePropertyChanged ("UnlockBySerial");
				}
			}
		}

		/// <summary>
		/// Gets or sets whether the failure is final when a form has been shown during validation.
		/// </summary>
		public bool HardFailureIfFormShown {
			get { return hardFailureIfFormShown; }
			set {
				EnsureWritable ();
				if (hardFailureIfFormShown != value) {
					hardFailureIfFormShown = value;
					RaisePropertyChanged ("HardFailureIfFormShown");
				}
			}
		}

		/// <summary>
		/// Gets whether the data of this license is still encrypted.
		/// </summary>
		public bool IsEncrypted { get { return isEncrypted; } }

		/// <summary>
		/// Gets or sets whether the <see cref="SecureLicense"/> is a template.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool IsTemplate {
			get { return isTemplate; }
			set {
				EnsureWritable ();
				if (isTemplate != value) {
					isTemplate = value;
					RaisePropertyChanged ("IsTemplate");
				}
			}
		}

		/// <summary>
		/// Gives an in-memory table per license id, kept in the static cacheEntries so that every
		/// instance with the same id shares it. Each access stamps LastAccess with the current UTC
		/// time.
		/// </summary>
		public Hashtable CachedValues {
			get {
				if (cacheEntry == null) {
					cacheEntry = cacheEntries [licenseId] as CacheEntry;
					if (cacheEntry == null) {
						cacheEntry = new CacheEntry ();
						cacheEntries [licenseId] = cacheEntry;
						// Eviction runs only when a new entry pushes the count past 20. It removes
						// entries idle for longer than the timeout in minutes. For example, with a
						// session timeout of 20 the timeout stays at 60, so an entry last touched
						// 90 minutes ago is removed.
						if (cacheEntries.Count > 20) {
							int timeout = 60;
							try {
								// A web session timeout larger than 60 minutes replaces the
								// default. Any failure while reading the session, such as there
								// being no current context, leaves 60.
								if (LimitValueHelper.IsWebApplication && HttpContext.Current.Session.Timeout > timeout) {
									timeout = HttpContext.Current.Session.Timeout;
								}
							} catch {}
							ArrayList keys = new ArrayList ();
							foreach (DictionaryEntry de in cacheEntries) {
								if (((CacheEntry)de.Value).LastAccess.AddMinutes (timeout) < DateTime.UtcNow) {
									keys.Add (de.Key);
								}
							}
							foreach (object key in keys) {
								cacheEntries.Remove (key);
							}
						}
					}
				}
				cacheEntry.LastAccess = DateTime.UtcNow;
				// When both ArgumentGuard checks fail, the signature is cleared and null is
				// returned. The license then counts as unsigned, so the public Validate returns
				// Invalid.
				if (!ArgumentGuard.IsTrusted (typeof (Limit)) && !ArgumentGuard.IsTrustedCaller ()) {
					signature = null;
					return null;
				}
				return cacheEntry.Values;
			}
		}

		/// <summary>
		/// Returns whether this <see cref="SecureLicense"/> object was loaded from an open <see cref="LicenseFile"/>.
		/// </summary>
		public bool IsFileBacked { get { return licenseFile != null && licenseFile.IsOpen; } }
		
		/// <summary>
		/// Returns whether the <see cref="SecureLicense"/> is marked read-only.
		/// </summary>
		public bool IsReadOnly { get { return isReadOnly; } }

		/// <summary>
		/// Returns whether the license has no signature.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool IsUnsigned { get { return signature == null; } }

		/// <summary>
		/// Returns whether this license contains any <see cref="TrialLimit"/>s.
		/// </summary>
		public bool HasTrialLimit { get { return Limits.FindByType (typeof(TrialLimit), true) != null; } }

		/// <summary>
		/// Returns whether this license contains any <see cref="UpgradeLimit"/>s.
		/// </summary>
		public bool HasUpgradeLimit { get { return Limits.FindByType (typeof(UpgradeLimit), true) != null; } }

		/// <summary>
		/// Returns whether a serial number other than the original one is currently active.
		/// </summary>
		public bool HasCustomSerialNumber {
			get {
				EnsureDecrypted ();
				// True only when the license can be unlocked, a serial number is set, and that
				// number differs from OriginalSerialNumber.
				return CanUnlock && SerialNumberValue != null && SerialNumberValue != serialInfo.OriginalSerialNumber;
			}
		}

		/// <summary>
		/// Returns whether this license has been upgraded using a serial number, and should be saved.
		/// </summary>
		public bool IsSerialChangePending {
			get {
				// Needs both a custom serial number and the serialChanged flag, which only a
				// successful validation of a new serial number sets.
				return HasCustomSerialNumber && serialChanged;
			}
		}

		/// <summary>
		/// Gets whether any <see cref="ActivationLimit"/> of the license is activated.
		/// </summary>
		public bool IsActivated {
			get {
				// FindAllByType may return null or an empty array. Both mean there is no
				// activation limit, so the result is false.
				Limit[] als = Limits.FindAllByType (typeof (ActivationLimit), true);
				if (als == null || als.Length == 0) return false;
				foreach (ActivationLimit limit in als) {
					if (limit.IsActivated) return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Gets whether the license has an <see cref="ActivationLimit"/>.
		/// </summary>
		public bool HasActivationLimit {
			get {
				// Uses the type indexer of the limit collection. The Has*Limit properties above
				// search with FindByType instead.
				return Limits [typeof (ActivationLimit)] != null;
			}
		}

		/// <summary>
		/// Gets or sets whether this license is treated as a template.
		/// </summary>
		public bool ForceTemplate {
			// Reads true when either flag is set. Setting it changes only forceTemplate, with no
			// writability check and no change event.
			get { return forceTemplate || isTemplate; }
			set { forceTemplate = value; }
		}
		#endregion

		[DebuggerStepThrough, DebuggerHidden]
		internal ValidationResult Validate (ActivationState context) {
			// Decrypts first, so the limits and serial info are loaded. lastKey and lastSub hold
			// the current serial number and its IsExternal flag, so they can be put back when
			// validation fails.
			EnsureDecrypted ();
			validating = true;
			string lastKey = null;
			bool lastSub = serialInfo.IsExternal;
			bool gotSerial = false;
			try {
				ValidationResult retVal;
				using (LicenseScope icredential = AcquireAdminScope (context)) { // impersonated context must dispose correctly
					if (icredential == null) {
						context.ReportFailure ("E_AdminRequiredFirstRun", this, new object [] { });
						return ValidationResult.Invalid;
					}
					// Makes sure the limit collection points back to this license before the
					// limits are validated against it.
					if (limits.License == null)
						limits.License = this;
					lastKey = serialInfo.SerialNumber;
					// A new serial number is searched for only when unlocking is allowed and a new
					// one is requested, none is set, or the current one came from outside.
					// Otherwise the current serial number is checked again below.
					if (canUnlock) {
						if (context.Options.RequestNewSerialNumber || serialInfo.SerialNumber == null || serialInfo.IsExternal) {
							string serialNumber = null;
							// Candidates are tried in order: the caller's options, the numbers
							// stored for the licensed assembly's name, and then the attribute's
							// SerialNumberSource, which is used only when the assembly lookup
							// returned null. The first candidate that validates wins.
							string[] given = context.Options.SerialNumbers;
							if (given != null) {
								foreach (string gn in given) {
									if (gn != null) {
										// A candidate equal to the current serial number is
										// skipped, unless the current one is external and so must
										// be checked again.
										if (serialInfo.IsExternal || gn != serialInfo.SerialNumber) {
											if (Validate (context, gn) == ValidationResult.Valid) {
												serialNumber = gn;
												gotSerial = true;
												break;
											}
										}
									}
								}
							}
							if (serialNumber == null) {
								given = LicenseStorageHelper.GetSerialNumbers (context.LicensedType.Assembly.GetName ().Name);
								if (given == null && context.Attribute.SerialNumberSource != null) {
									given = LicenseStorageHelper.GetSerialNumbers (context.Attribute.SerialNumberSource);
								}
								if (given != null) {
									foreach (string gn in given) {
										if (gn != null) {
											if (serialInfo.IsExternal || gn != serialInfo.SerialNumber) {
												if (Validate (context, gn) == ValidationResult.Valid) {
													serialNumber = gn;
													gotSerial = true;
													break;
												}
											}
										}
									}
								}
							}
							// look in the last saved serial number
							if (serialNumber == null && !context.Options.RequestNewSerialNumber && !context.Options.IsRecovering && context.Options.PersistSerialNumbers) {
								// A serial number found here does not set gotSerial, so it ends up
								// with IsExternal false. The stored value "EXTERNAL" is never used
								// as a candidate.
								string saggsn = GetSecureValue (null, "SerialNumber" + LicenseFile.AggregateId, StorageScope.Any) as string;
								if (saggsn != null && saggsn != "EXTERNAL" && saggsn != serialInfo.SerialNumber) {
									if (Validate (context, saggsn) == ValidationResult.Valid)
										serialNumber = saggsn;
								}
							}
							if (serialNumber == null || serialNumber.Length == 0) {
								// When the last record is already E_InvalidSerialNumber, Invalid
								// is returned without a new record, so the message about the
								// invalid number is the one that stays.
								if (context.LastRecord == null || context.LastRecord.Code != "E_InvalidSerialNumber") {
									return context.ReportRecord (context.Options.RequestNewSerialNumber ? "E_RequestingNewSerialNumber" : "E_MissingSerialNumber", this, null, ErrorSeverity.Low);
								} else
									return ValidationResult.Invalid;
							}
							// Serial info is touched only on a real change. serialChanged later
							// tells the success path to deactivate sibling licenses and save the
							// number.
							if (serialInfo.SerialNumber != serialNumber) {
								serialInfo.SerialNumber = serialNumber;
								serialInfo.IsExternal = gotSerial;
								serialChanged = true;
							}
						} else {
							if (serialInfo.SerialNumber == null) {
								return context.ReportRecord ("E_MissingSerialNumber", this, null, ErrorSeverity.Low);
							}
							// The current serial number is decoded and range-checked again, and
							// its limit extensions are applied if the number is not yet in
							// INITIALIZEDSERIALS.
							retVal = Validate (context, serialInfo.SerialNumber);
							if (retVal != ValidationResult.Valid) {
								return retVal;
							}
						}
					}
					// Checked after the serial number but before the limits, so a component that
					// is not covered fails even when the serial number is valid.
					if (!IsComponentLicensed (context.LicensedType.FullName)) {
						return context.ReportFailure ("E_NoComponentInLicense", this, new object [] { context.LicensedType });
					}
					// The limits produce the result. The checks below can still override it.
					retVal = limits.Validate (context);
					// An unsigned license, or one never made read-only, always ends Invalid
					// whatever the limits said. The serial number and its external flag are put
					// back first.
					if (signature == null || readOnlyTicks == 0) {
						if (serialInfo.SerialNumber != lastKey) {
							serialInfo.SerialNumber = lastKey;
							serialInfo.IsExternal = lastSub;
						}
						return ValidationResult.Invalid;
					} else {
						// On success with a new serial number, every other license in the same
						// file that decrypts is deactivated, so only this one keeps the number.
						if (serialChanged && retVal == ValidationResult.Valid) {
							string aggId = "SerialNumber" + LicenseFile.AggregateId;
							foreach (SecureLicense olic in LicenseFile.Licenses) {
								if (context.TryDecrypt (olic) && !object.ReferenceEquals (olic, this)) {
									olic.Deactivate (false);
								}
							}
							// Marks the data as changed so a later SaveIfChanged writes the file.
							// The number is stored under the aggregate id only when it is not
							// external; an external number stores null.
							dataChanged = true;
							if (!context.Options.IsRecovering && context.Options.PersistSerialNumbers) {
								SaveSecureValue (null, aggId, serialInfo.IsExternal ? null : serialInfo.SerialNumber, StorageScope.Any);
							}
						} else if (retVal == ValidationResult.Invalid || retVal == ValidationResult.Canceled) {
							if (serialInfo.SerialNumber != lastKey) {
								serialInfo.SerialNumber = lastKey;
							}
						}
						return retVal;
					}
				}
			} finally {
				validating = false;
			}
		}

		private ValidationResult Validate (ActivationState context, string sn) {
			// Decoding writes the seed straight into serialInfo._seed and the data into
			// serialData, so both change whether or not the number is accepted later.
			if (!context.DecodeSerialNumber (sn, serialInfo, out serialInfo._seed, out serialData)) {
				return context.ReportFailure ("E_InvalidSerialNumber", this, sn);
			}
			// The seed must lie within the range and on the step grid. For example, with
			// MinimumSeed 100 and SeedStep 5, a seed of 115 passes because (115 - 100) % 5 is 0,
			// while 117 fails.
			if (serialInfo._seed < serialInfo.MinimumSeed || serialInfo._seed > serialInfo.MaximumSeed || ((serialInfo._seed - serialInfo.MinimumSeed) % serialInfo.SeedStep != 0)) {
				return context.ReportFailure ("E_InvalidSerialNumber", this, sn);
			}
			// Serial numbers listed in INITIALIZEDSERIALS, compared without regard to case, pass
			// without extending the limits again. Each number's extensions are therefore applied
			// only once per store.
			string [] inits = GetSecureValue (null, "INITIALIZEDSERIALS", StorageScope.Any) as string [];
			if (inits != null) {
				foreach (string init in inits) {
					if (String.Compare (init, sn, true) == 0) {
						if (sn != serialInfo.SerialNumber) {
							serialChanged = true;
						}
						return ValidationResult.Valid;
					}
				}
			}
			byte[] data = serialData;
			if (data != null) {
				// Reads four bytes per group starting after the flag byte, so the data is expected
				// to be one byte followed by whole groups. An all-zero group is skipped.
				for (int i = 1; i < data.Length; i += 4) {
					if (data [i] != 0 || data [i + 1] != 0 || data [i + 2] != 0 || data [i + 3] != 0) {
						// The target limit's index is the top five bits of the group's fourth
						// byte. For example, 0x18 shifted right by 3 gives limit index 3.
						Limit limit = Limits.GetByIndex (data [i + 3] >> 3);
						if (!(limit is IExtendableLimit)) {
							return context.ReportFailure ("E_CouldNotInitializeFromSerialNumber", this);
						}
						if (!((IExtendableLimit) limit).TryExtendFromSerial (context, sn, i)) {
							return context.ReportFailure ("E_CouldNotInitializeFromSerialNumber", this);
						}
					}
				}
			}
			// Records the number after all its extensions have succeeded. A failed extension
			// returns early, so the number is not recorded and is tried again next time.
			if (inits == null) {
				SaveSecureValue (null, "INITIALIZEDSERIALS", new string [] { sn }, StorageScope.Any);
			} else {
				string [] ninits = new string [inits.Length + 1];
				Array.Copy (inits, ninits, inits.Length);
				ninits [ninits.Length - 1] = sn;
				SaveSecureValue (null, "INITIALIZEDSERIALS", ninits, StorageScope.Any);
			}
			// Only a number different from the current one counts as a change. Checking the
			// current number again leaves serialChanged as it was.
			if (sn != serialInfo.SerialNumber) {
				serialChanged = true;
			}
			return ValidationResult.Valid;
		}

		internal bool ShouldShowGui (ActivationState context) {
			using (LicenseScope imp = AcquireAdminScope (context)) { // impersonated context must dispose correctly
				// A missing admin scope means a form is needed to report that admin rights are
				// required.
				if (imp == null) return true;
				foreach (Limit limit in limits) {
					if (limit.IsGui) {
						LicenseFlags perm = limit.Peek (context);
						// A GUI limit whose Peek returns Value1 or Value2 asks for a form. The
						// limits field is read directly, with no decryption check.
						if (perm == LicenseFlags.Value1 || perm == LicenseFlags.Value2)	return true;
					}
				}
			}
			return false;
		}

		private LicenseScope AcquireAdminScope (ActivationState context) {
			LicenseScope impersonated = new LicenseScope ();
			// With no admin requirement, or in a web app whose requirement is not Always, an empty
			// scope is returned at once. Null is returned only when rights are needed, the machine
			// store cannot be opened, and no valid scope could be gained.
			if (requiredAdmin != AdminRequirement.None) {
				if (requiredAdmin == AdminRequirement.Always || !LimitValueHelper.IsWebApplication) {
					// forceLocalMachine makes later store access use only the local machine hive.
					// isAdmin makes OpenNativeKey create keys instead of just opening them.
					forceLocalMachine = true;
					WindowsIdentity current = WindowsIdentity.GetCurrent ();
					WindowsPrincipal principal = new WindowsPrincipal (current);
					isAdmin = principal.IsInRole (WindowsBuiltInRole.Administrator);
					// Being able to open the machine store counts as having enough rights, so
					// nothing else is attempted.
					if (GetMachineStore (true) == null) {
						if (context.IsWebRequest || context.IsWebService) {
							if (demandAuthentication) {
								HttpContext httpContext = context.GetHttpContext ();
								if (httpContext != null) {
									// Records whether the web user has the same name as the
									// process identity. This decides the 403 response below.
									bool sameIdentity = false;
									if (httpContext.User != null) {
										WindowsIdentity wi = null;
										try {
											wi = WindowsIdentity.GetCurrent ();
											sameIdentity = String.Compare (httpContext.User.Identity.Name, wi.Name) == 0;
										} finally {
											if (wi != null) wi.Dispose ();
										}
									}
									// An administrator authenticated by Windows continues under the impersonated identity.
									if (httpContext.User != null && httpContext.User is WindowsPrincipal) {
										principal = httpContext.User as WindowsPrincipal;
										if (principal.IsInRole (WindowsBuiltInRole.Administrator)) {
											current = principal.Identity as WindowsIdentity;
											if (current != null)
												impersonated.Impersonation = current.Impersonate ();
											isAdmin = true;
										}
									}
									// Without impersonation the request is ended with a 401 status
									// carrying the localized message, and the scope is left
									// invalid, so null is returned.
									if (impersonated.Impersonation == null) {
										httpContext.Response.Status = "401 " + Localizer.GetString ("E_AdminRequiredFirstRun");
										httpContext.Response.End ();
									} else if (!isAdmin && disallowImpersonation) {
										if (sameIdentity) {
											context.ReportRecord ("E_WebImpersonationNotAllowed", this, null, ErrorSeverity.High);
											httpContext.Response.Status = "403 " + Localizer.GetString ("E_WebImpersonationNotAllowed");
											httpContext.Response.End ();
										}
									}
								}
							}
						} else if (!context.IsSilent && !context.ElevationOffered) { // silent, no web; offer elevation first time
							// Elevation is offered only once per context and never when the
							// context is silent. A successful elevation that still yields an
							// invalid scope asks for a restart.
							context.ElevationOffered = true;
							if (ActivationHelper.TryElevate (context, ref impersonated)) {
								if (!impersonated.IsValid) {
									context.ElevationRestartRequired = true;
								}
								isAdmin = true;
							}
						}
						// After gaining rights, the machine store is loaded again. Passing true
						// bypasses any failure marker in storeCache. The license folder is then
						// created if needed and access to it is granted.
						if (!impersonated.IsValid) {
							return null;
						} else {
							GetMachineStore (true);
							if (!Directory.Exists (LicenseStorageHelper.LicenseFolder))
								Directory.CreateDirectory (LicenseStorageHelper.LicenseFolder);
							LimitValueHelper.GrantFolderAccess (LicenseStorageHelper.LicenseFolder);
						}
					}
				}
			}
			return impersonated;
		}
		
		/// <summary>
		/// Tries to unlock the license with the given serial number.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool TryUnlockWithSerial (ActivationState context, string serialNumber) {
			// Returns false when unlocking is not allowed or the serial number is null or blank,
			// before anything is decoded.
			EnsureDecrypted ();
			if (!canUnlock)
				return false;
			if (serialNumber == null || serialNumber.Trim ().Length == 0)
				return false;
			// The current serial number is only decoded again, with no seed range check and no
			// limit extension. The seed and data go to locals, so serialInfo and serialData stay
			// as they are.
			if (serialNumber == serialInfo.SerialNumber) {
				int seed;
				byte[] data;
				return context.DecodeSerialNumber (serialNumber, serialInfo, out seed, out data);
			} else if (Validate (context, serialNumber) == ValidationResult.Valid) {
				// A new number must pass the full private Validate, which also applies its limit
				// extensions and sets serialChanged, before it is stored.
				serialInfo.SerialNumber = serialNumber;
				return true;
			} else
				return false;
		}

		/// <summary>
		/// Removes the serial number from the license and deactivates its activation limits,
		/// optionally saving the license file.
		/// </summary>
		public void Deactivate (bool upgrade) {
			// The stored serial number is cleared only for licenses that can be unlocked, and the
			// stored value is cleared before the in-memory one.
			if (CanUnlock) {
				SaveSecureValue (null, "SerialNumber" + LicenseFile.AggregateId, null, StorageScope.Any);
				SerialNumberValue = null;
			}
			Limit [] actlist = Limits.FindAllByType (typeof (ActivationLimit), true);
			if (actlist != null) {
				foreach (Limit limit in actlist) {
					ActivationLimit al = (ActivationLimit) limit;
					al.Deactivate ();
				}
			}
			// When the source file still exists, the license with the same id is loaded from it
			// afresh and deactivated in the same way, with the same upgrade flag.
			if (LicenseFile.SourcePath != null && File.Exists (LicenseFile.SourcePath)) {
				LicenseFile lf = new LicenseFile (LicenseFile.SourcePath, false);
				SecureLicense lic = lf.Licenses [licenseId];
				if (lic != null) {
					lic.Deactivate (upgrade);
				}
			}
			// Only an upgrade saves the file, in complete mode, to LicenseFile.Location.
			if (upgrade) {
				LicenseFile.Save (LicenseFile.Location, true, SaveMode.Complete, true);
			}
		}

		/// <summary>
		/// Loads the license from an XML reader, decrypting its data with the given secret.
		/// </summary>
		internal void LoadFromXml (XmlReader reader, byte[] secret) {
			// EnsureWritable makes loading into a read-only license fail, and also marks the data
			// as changed until the load clears the flag.
			ArgumentGuard.NotNull (reader, "reader");
			EnsureWritable ();
			try {
				reader.MoveToContent ();
				// A missing version, or one below MinimumVersion, throws. A higher version is
				// accepted here, unlike in the Version setter.
				string v = reader.GetAttribute ("version");
				if (v == null)
					throw new SecureLicenseException ("E_InvalidVersion");
				version = new Version (v);
				if (version < MinimumVersion)
					throw new SecureLicenseException ("E_InvalidVersion");
				// Signature, key name and id are assigned straight from the attributes, with no
				// events. An attribute that is absent gives null; WriteXml later creates a new id
				// if it finds null.
				signature = reader.GetAttribute ("signature");
				keyName = reader.GetAttribute ("keyName");
				licenseId = reader.GetAttribute ("licenseId");
				reader.Read ();
				reader.MoveToContent ();
				// Data, Class, MetaValues, EditorState and RegistrationInfo are the outer
				// elements. A nested License element ends the load. Any other element means the
				// data was stored unencrypted, so ReadData parses it from that point.
				while (!reader.EOF) {
					reader.MoveToContent ();
					if (reader.IsStartElement ()) {
						switch (reader.Name) {
						case "Data": {
								encryptedData = reader.ReadElementString ();
								isEncrypted = true;
								// Without a secret, the ciphertext is kept and the license stays
								// encrypted until TryDecrypt is called.
								if (secret == null) {
									reader.Read ();
									break;
								}
								// DecryptData gives a reader placed inside the decrypted Root
								// element. ReadData returning false means the decrypted content is
								// bad, and that is reported as an invalid license file.
								XmlReader decrypted = DecryptData (secret);
								if (decrypted != null) {
									isEncrypted = false;
									if (!ReadData (decrypted)) {
										throw new SecureLicenseException ("E_InvalidLicenseFile", null, ErrorSeverity.Normal);
									}
								}
								decrypted.Close ();
								break;
							}
						// Class names live outside the encrypted data, so they are read even while
						// the license stays encrypted. Empty names are ignored.
						case "Class":
							v = reader.GetAttribute ("name");
							if (v != null && v.Length > 0)
								classes.AddName (v);
							reader.Skip ();
							break;
						case "MetaValues":
							metaValues.ReadXml (reader);
							break;
						case "EditorState":
							editorState.ReadXml (reader);
							break;
						case "RegistrationInfo":
							registrationInfo.ReadXml (reader);
							break;
						// Reaching another License element ends this license. The data counts as
						// unchanged from then on.
						case "License":
							dataChanged = false;
							return;
						// The plain data is read in place. If ReadData fails, the file is invalid.
						default:
							isEncrypted = false;
							dataChanged = false;
							if (ReadData (reader))
								return;
							throw new SecureLicenseException ("E_InvalidLicenseFile", null, ErrorSeverity.Normal);
						}
					} else {
						// This break leaves the while loop, not a switch, so the first node at
						// this level that is not an element ends the parse.
						reader.Read ();
						break;
					}
				}
				dataChanged = false;
			} catch (Exception e) {
				// E_InvalidLicenseFile passes through unchanged. Every other exception, including
				// XML and crypto errors, is wrapped as E_InvalidLicenseFile with the original as
				// its inner exception.
				SecureLicenseException sle = e as SecureLicenseException;
				if (sle != null && sle.ErrorCode == "E_InvalidLicenseFile")
					throw;
				throw new SecureLicenseException ("E_InvalidLicenseFile", e, ErrorSeverity.Normal);
			}
		}
	    private XmlReader DecryptData (byte [] secret) {
			if (secret != null) {
				// Base64 decoding skips the line breaks and tabs WriteXml adds. Scramble is
				// applied to the bytes in place before the IV is read, in reverse of the order in
				// WriteXml.
				byte[] modified = Convert.FromBase64String (encryptedData);
				ClipboardService.Scramble (modified);
				byte[] IV = new byte[IvLength];
				// Byte 0 is the header byte WriteXml writes, and the IV follows it. For example, a
				// 49-byte payload gives 16 IV bytes and 32 bytes of ciphertext.
				System.Buffer.BlockCopy (modified, 1, IV, 0, IvLength);
				using (Rijndael rm = new RijndaelManaged()) {
					rm.IV = IV;
					rm.Key = secret;
					// The secret must be a valid Rijndael key length. A bad length or a wrong key
					// usually throws CryptographicException, which TryDecrypt handles.
					modified = rm.CreateDecryptor().TransformFinalBlock (modified, IvLength + 1, modified.Length - IvLength - 1);					
				}
				// Decrypted bytes that do not begin with RootTag are rejected with null. The check
				// is skipped when the output is no longer than the tag.
				if (modified.Length > RootTag.Length) {
					for (int i = 0; i < RootTag.Length; i++) {
						if (modified [i] != RootTag [i]) {
							return null;
						}
					}
				}
				// The reader is moved past the Root start tag, so ReadData starts at its children.
				XmlReader retVal = new XmlTextReader (new MemoryStream (modified, 0, modified.Length, false, false));
				retVal.MoveToContent ();
				retVal.Read ();
				return retVal;
			}
			return null;
		}
		/// <summary>
		/// Resets the fields that come from the data so a reload keeps no stale values. Classes,
		/// MetaValues, EditorState and RegistrationInfo are not reset, so classes accumulate. The
		/// loop ends when a non-element node returns to the starting depth or above.
		/// </summary>
		private bool ReadData (XmlReader reader) {
			values.Reset ();
			serialInfo.Reset ();
			limits.Clear ();
			eulaAddress = null;
			licenseType = null;
			comments = null; // Clear comments, which may or may not be encrypted
			requiredAdmin = AdminRequirement.None;
			demandAuthentication = true;
			secureStorage = SecureStorageRequirement.Required;
			isTemplate = false;
			canUnlock = false;
			reader.MoveToContent ();
			string v;
			// The starting depth marks where the data's container closes. Reading past that depth
			// would run into the sibling elements.
			int orig = reader.Depth;
			while (!reader.EOF) {
				reader.MoveToContent ();
				if (reader.IsStartElement ()) {
					switch (reader.Name) {
					case "SerialNumber":
						if (!serialInfo.ReadXml (reader)) {
							return false;
						}
						break;
					case "Properties":
						// A missing boolean attribute takes its default: demandCredentials,
						// disallowImpersonation and hardFailureIfFormShown are true unless the
						// value is "false", while canUnlock and isTemplate are false unless it is
						// "true". This mirrors WriteXml, which writes only values that differ from
						// the defaults.
						eulaAddress = LimitValueHelper.UnescapeUrl (reader.GetAttribute ("eulaAddress"));
						licenseType = reader.GetAttribute ("type");
						v = reader.GetAttribute ("requireAdmin");
						if (v != null) {
							// requireAdmin and secureStorageRequirement hold the integer value of
							// their enums, as WriteXml writes them.
							requiredAdmin = (AdminRequirement) LimitValueHelper.ParseInt (v);
						}
						demandAuthentication = reader.GetAttribute ("demandCredentials") != "false";
						disallowImpersonation = reader.GetAttribute ("disallowImpersonation") != "false";
						v = reader.GetAttribute ("secureStorageRequirement");
						if (v != null) {
							secureStorage = (SecureStorageRequirement) LimitValueHelper.ParseInt (v);
						}
						canUnlock = reader.GetAttribute ("canUnlock") == "true";
						isTemplate = reader.GetAttribute ("isTemplate") == "true";
						hardFailureIfFormShown = reader.GetAttribute ("hardFailureIfFormShown") != "false";
						reader.Skip ();
						break;
					case "Class":
						v = reader.GetAttribute ("name");
						if (v != null && v.Length > 0) {
							classes.AddName (v);
						}
						reader.Skip ();
						break;
					case "Comments":
						comments = reader.ReadElementString ();
						break;
					case "Values":
						values.ReadXml (reader);
						break;
					case "EditorState":
						editorState.ReadXml (reader);
						break;
					case "MetaValues":
						metaValues.ReadXml (reader);
						break;
					case "RegistrationInfo":
						registrationInfo.ReadXml (reader);
						break;
					case "Resources":
						resources.ReadXml (reader);
						break;
					// A limit that Limit.Create cannot build makes the whole read fail instead of
					// being skipped.
					case "Limit":
						Limit limit = Limit.Create (reader, this);
						if (limit == null) {
							return false;
						}
						limits.AddLimit (limit);
						break;
					default:
						reader.Read ();
						break;
					}
				} else {
					// Elements that are not known are stepped into, not skipped, so their children
					// are also matched against the cases above.
					reader.Read ();
					if (reader.Depth <= orig)
						break;
				}
			}
			// The read has replaced the fields with the stored values, so the data counts as
			// unchanged.
			dataChanged = false;
			return true;
		}

		/// <summary>
		/// Reads encrypted data into the license.
		/// </summary>
		public bool Decrypt (byte[] secret) {
			// Never throws on a wrong key; it returns false instead.
			return TryDecrypt (secret, false);
		}

		/// <summary>
		/// Reads encrypted data into the license and specifies whether exceptions should be thrown upon invalid data.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool TryDecrypt (byte[] secret, bool throwOnError) {
			// A null secret reports true only when the license is already decrypted. An already
			// decrypted license returns true whatever the secret.
			if (secret == null) {
				return !isEncrypted;
			} else if (isEncrypted) {
				try {
					if (encryptedData == null) {
						return false;
					}
					XmlReader decrypted = DecryptData (secret);
					if (decrypted != null) {
						// loading suppresses OnChanged and the writability checks while ReadData
						// fills the fields, so decrypting leaves the license clean. isEncrypted is
						// cleared only after a successful read.
						loading = true;
						try {
							if (ReadData (decrypted)) {
								isEncrypted = false;
								return true;
							}
						} finally {
							loading = false;
						}
						return false;
					}
					return false;
				} catch (System.Security.Cryptography.CryptographicException) {
					// Only CryptographicException is handled. Other exceptions pass through
					// whatever the value of throwOnError.
					if (throwOnError) { throw; } else { return false; }
				}
			}
			return true;
		}

		/// <summary>
		/// Writes the license to an <see cref="XmlWriter"/>, encrypting its data with the given secret.
		/// </summary>
		public bool WriteXml (XmlWriter writer, SaveMode flags, byte[] secret) {
			ArgumentGuard.NotNull (writer, "writer");
			// In any mode other than Complete, the license is decrypted first when a secret is
			// available, so the plain data can be written.
			if (flags != SaveMode.Complete && isEncrypted && secret != null) {
				Decrypt (secret); // decrypt immediately if needed.
			}
			writer.WriteStartElement ("License");
			writer.WriteAttributeString ("version", version.ToString ());
			// The key name and signature are written only in Complete mode. The id is always
			// written, and a new one is created if it is null.
			if (flags == SaveMode.Complete && keyName != null && keyName.Length > 0) {
				writer.WriteAttributeString ("keyName", keyName);
			}
			if (licenseId == null)
				licenseId = Guid.NewGuid ().ToString ("N");
			writer.WriteAttributeString ("licenseId", licenseId);
			if (flags == SaveMode.Complete && signature != null) {
				writer.WriteAttributeString ("signature", signature);
			}
			// Decrypted data in Complete mode with a secret goes into a separate indented string,
			// wrapped in Root, to be encrypted. In every other case it is written straight into
			// the output, unencrypted.
			if (!isEncrypted) {
				XmlWriter dataDestination;
				StringWriter strDest = null;
				if (flags == SaveMode.Complete && secret != null) {
					strDest = new StringWriter ();
					XmlTextWriter stw = new XmlTextWriter (strDest);
					stw.Formatting = Formatting.Indented;
					stw.Indentation = 1;
					stw.IndentChar = '\t';
					dataDestination = stw;
					dataDestination.WriteStartElement ("Root"); // wrap partial document
				} else {
					dataDestination = writer;
				}
				// Without a secret, cached ciphertext is written as it is in place of the plain
				// fields.
				if (encryptedData != null && secret == null) {
					writer.WriteStartElement ("Data");
					writer.WriteString (encryptedData);
					writer.WriteEndElement ();
				} else {
					// Only values that differ from the ReadData defaults are written, so a round
					// trip gives back the same settings.
					dataDestination.WriteStartElement ("Properties");
					if (isTemplate) {
						dataDestination.WriteAttributeString ("isTemplate", "true");
					}
					if (canUnlock) {
						dataDestination.WriteAttributeString ("canUnlock", "true");
					}
					if (licenseType != null && licenseType.Length > 0) {
						dataDestination.WriteAttributeString ("type", licenseType);
					}
					if (!hardFailureIfFormShown) {
						dataDestination.WriteAttributeString ("hardFailureIfFormShown", "false");
					}
					if (eulaAddress != null) {
						dataDestination.WriteAttributeString ("eulaAddress", LimitValueHelper.EscapeUrl (eulaAddress));
					}
					if (requiredAdmin != AdminRequirement.None) {
						dataDestination.WriteAttributeString ("requireAdmin", ((int) requiredAdmin).ToString ());
					}
					if (!demandAuthentication) {
						dataDestination.WriteAttributeString ("demandCredentials", "false");
					}
					if (!disallowImpersonation) {
						dataDestination.WriteAttributeString ("disallowImpersonation", "false");
					}
					if (secureStorage != SecureStorageRequirement.Required) {
						dataDestination.WriteAttributeString ("secureStorageRequirement", ((int) secureStorage).ToString ());
					}
					dataDestination.WriteEndElement ();
					serialInfo.WriteXml (dataDestination, flags);
					// A limit that fails to write stops the save with false, and leaves the output
					// with unclosed elements.
					foreach (Limit nt2 in limits) {
						if (!nt2.WriteXml (dataDestination, flags)) {
							return false;
						}
					}
					values.WriteXml (dataDestination, "Values");
					if (comments != null && comments.Length > 0) {
						dataDestination.WriteStartElement ("Comments");
						dataDestination.WriteCData(comments);
						dataDestination.WriteEndElement ();
					}
					resources.WriteXml (dataDestination, flags);
					// Only the encrypted path reaches this block. Root is closed here, so the
					// buffered text is a complete document for encryption.
					if (!object.ReferenceEquals (writer, dataDestination)) {
						dataDestination.WriteEndElement ();
						if (dataChanged && secret == null) {
							throw new SecureLicenseException ("E_CannotSaveEncryptedWithoutKey");
						}
						string inwards = strDest.ToString ();
						// Reusing the cached ciphertext keeps the saved output the same for
						// unchanged data. Each new encryption gets a new random IV, which would
						// change the bytes.
						if (dataChanged || encryptedData == null) {
							// unchanged data is not encrypted again
							if (secret != null) {
								byte[] modified = Encoding.UTF8.GetBytes (inwards);
								using (Rijndael rm = new RijndaelManaged()) {
									rm.Key = secret;
									// A new IV is made for each encryption. The payload is the
									// header byte 0xff, then the IV, then the ciphertext, and
									// Scramble is applied to the whole. For example, 100 plaintext
									// bytes pad to 112, giving 129 bytes.
									rm.GenerateIV ();
									using (MemoryStream ms = new MemoryStream()) {
										modified = rm.CreateEncryptor ().TransformFinalBlock (modified, 0, modified.Length);
										byte[] IV = rm.IV;
										rm.Clear ();
										ms.WriteByte (0xff);
										ms.Write (IV, 0, IV.Length);
										ms.Write (modified, 0, modified.Length);
										modified = ms.ToArray ();
										ClipboardService.Scramble (modified);
									}
								}
								string base64 = Convert.ToBase64String (modified);
								StringBuilder formatted = new StringBuilder (base64.Length);
								// The Base64 is split into lines of 80 characters, each led by
								// CRLF and three tabs, so it sits indented inside Data. For
								// example, 200 characters give lines of 80, 80 and 40.
								for (int i = 0; i < base64.Length; i += 80) {
									formatted.Append ("\r\n\t\t\t");
									formatted.Append (base64, i, Math.Min (base64.Length - i, 80));
								}
								formatted.Append ("\r\n\t\t");
								encryptedData = formatted.ToString ();
								dataChanged = false;
							}
						}
						writer.WriteStartElement ("Data");
						writer.WriteString (encryptedData);
						writer.WriteEndElement ();
					}
				}
			} else {
				// write encrypted data as-is
				writer.WriteStartElement ("Data");
				writer.WriteString (encryptedData);
				writer.WriteEndElement ();
			}
			// Class names are always written in clear text, outside Data, so they can be read
			// while the license is still encrypted.
			foreach (string cl in classes) {
				writer.WriteStartElement ("Class");
				writer.WriteAttributeString ("name", cl);
				writer.WriteEndElement ();
			}
			// Meta values, registration info and editor state are written only in Complete mode.
			if (flags == SaveMode.Complete) {
				metaValues.WriteXml (writer, "MetaValues");
				registrationInfo.WriteXml (writer, "RegistrationInfo");
				editorState.WriteXml (writer, "EditorState");
			}
			writer.WriteEndElement ();
			// Ciphertext that no longer matches the fields is dropped. Signing mode keeps
			// dataChanged, so a later complete save still encrypts again.
			if (dataChanged) encryptedData = null;
			if (flags != SaveMode.Signing) {
				dataChanged = false;
			}
			return true;
		}

		/// <summary>
		/// Initializes a license using the contents of an XML string.
		/// </summary>
		public void LoadFromString (string filename) {
			// The string is parsed as an XML fragment, not opened as a file, despite the parameter
			// name. With no secret, a Data block stays encrypted.
			XmlTextReader reader = new XmlTextReader (filename, XmlNodeType.Element, null);
			LoadFromXml (reader, null);
			reader.Close ();
		}

		/// <summary>
		/// Obtains the XML representation of the license, encrypting its data with the given secret.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string SaveToString (byte[] secret) {
			// Always saves in Complete mode, indented with tabs. With a null secret the output
			// carries the cached ciphertext, or the plain data when there is none.
			StringWriter sw = new StringWriter ();
			XmlTextWriter xmlwriter = new XmlTextWriter (sw);
			xmlwriter.Formatting = Formatting.Indented;
			xmlwriter.IndentChar = '\t';
			xmlwriter.Indentation = 1;
			WriteXml (xmlwriter, SaveMode.Complete, secret);
			xmlwriter.Close ();
			return sw.ToString ();
		}

		/// <summary>
		/// Obtains the XML representation of the license.
		/// </summary>
		public string ToXmlString () {
			// Uses no secret, so it gives the cached ciphertext when there is one, otherwise the
			// plain data.
			return SaveToString (null);
		}

		/// <summary>
		/// Returns the type or id of the license together with its serial number.
		/// </summary>
		public override string ToString () {
			// Uses the license type, or the id when the type is blank. An encrypted license shows
			// only a "Still Encrypted" note, since its serial number cannot be read yet.
			string ty = (licenseType == null || licenseType.Trim ().Length == 0) ? licenseId : licenseType;
			if (isEncrypted) {
				return string.Format ("{0} (Still Encrypted)", ty);
			}
			// When no serial number is set, the original one is shown. Without either, only the
			// type or id is returned.
			string sn = SerialNumberValue == null ? serialInfo.OriginalSerialNumber : SerialNumberValue;
			if (sn == null) {
				return ty;
			} else {
				return string.Format ("{0} ({1})", ty, sn);
			}
		}

		void IChange.MakeReadOnly () {
			isReadOnly = true;
			// The tick count stamps the moment the license became read-only. Validate and
			// WriteRegistryStore treat zero as never having become read-only.
			readOnlyTicks = DateTime.Now.Ticks;
			classes.MakeReadOnly ();
			((IChange)values).MakeReadOnly ();
			resources.MakeReadOnly ();
			((IChange)serialInfo).MakeReadOnly ();
			if (licenseFile != null) licenseFile.MakeReadOnly ();
			limits.MakeReadOnly ();
			foreach (Limit limit in limits)
				limit.MakeReadOnly ();
		}
		
		/// <summary>
		/// Returns early while loading. Otherwise it throws for a read-only license, and for an
		/// encrypted one unless ignoreEncryption is true. It marks the data as changed before the
		/// caller compares values, so setting a property to its current value still forces a new
		/// encryption.
		/// </summary>
		internal void CheckWritable (bool ignoreEncryption) {
			if (loading) {
				return;
			}
			if (isReadOnly) {
				throw new SecureLicenseException ("E_LicenseReadOnly");
			}
			if (isEncrypted && !ignoreEncryption && !loading) {
				throw new SecureLicenseException ("E_LicenseStillEncrypted");
			}
			dataChanged = true;
		}

		internal void EnsureWritable () {
			CheckWritable (false);
		}

		/// <summary>
		/// Any failure while the active context decrypts is swallowed. The only error the caller
		/// sees is E_LicenseStillEncrypted.
		/// </summary>
		private void EnsureDecrypted () {
			if (isEncrypted) {
				try {
					if (LicenseValidator.ActiveContext != null) {
						LicenseValidator.ActiveContext.TryDecrypt (this);
					}
				} catch (Exception) {
				}
				if (isEncrypted) {
					throw new SecureLicenseException ("E_LicenseStillEncrypted");
				}
			}
		}
		
		/// <summary>
		/// Writes pending secure storage changes on a background thread.
		/// </summary>
		public void StartWatchdog () {
			// A thread is started only when store values are unsaved and no watchdog is already
			// running.
			if (storageDirty && watchdogThread == null) {
				watchdogThread = new Thread (WatchdogWorker);
				watchdogThread.Start ();
			}
		}

		/// <summary>
		/// Holding SyncRoot keeps the flush from overlapping Dispose or OnShutdown, which take the
		/// same lock.
		/// </summary>
		private void WatchdogWorker () {
			lock (LicenseValidator.SyncRoot) {
				FlushStorage (false);
				watchdogThread = null;
			}
		}

		/// <summary>
		/// Requires licenseFile to be set. It saves the whole file through the context whenever the
		/// data changed or force is true.
		/// </summary>
		internal void SaveIfChanged (ActivationState context, bool force) {
			if (dataChanged || force) {
				licenseFile.Save (context, true);
			}
		}

		/// <summary>
		/// A failure while getting the store becomes E_CouldNotAcquireSecureStorage with high
		/// severity. The secureStorage field is read directly, without a decryption check.
		/// </summary>
		internal object GetSecureValue(Limit key, string name, StorageScope where) {
			Hashtable dict;
			try {
				dict = GetStore (where);
			} catch (Exception e) {
				throw new SecureLicenseException ("E_CouldNotAcquireSecureStorage", e, ErrorSeverity.High);
			}
			// With no store, NotRequired and unknown values return null, Required throws, and
			// RequiredExceptWeb throws only outside web applications and services.
			if (dict == null) {
				switch (secureStorage) {
					case SecureStorageRequirement.NotRequired:
					default:
						return null;
					case SecureStorageRequirement.Required:
						throw new SecureLicenseException ("E_CouldNotAcquireSecureStorage");
					case SecureStorageRequirement.RequiredExceptWeb:
						if (!LimitValueHelper.IsWebApplication && !LimitValueHelper.IsWebService) {
							throw new SecureLicenseException ("E_CouldNotAcquireSecureStorage");
						}
						break;
				}
				return null;
			}
			string keyPath = "SOFTWARE\\XHEO INC\\Licenses\\" + LicenseId;
			string valueName = name.GetHashCode ().ToString ("X");
			RegistryKey rootKey;
			try {
				using (rootKey = Registry.LocalMachine.OpenSubKey (keyPath, false)) {
					if (rootKey == null) rootKey = Registry.CurrentUser.OpenSubKey (keyPath, false);
					if (rootKey != null) {
						rootKey.GetValue (valueName);
					}
				}
			} catch {
			}
			// Keys are the plain name or the limit's id plus a dot plus the name. For example,
			// LimitId "a1" and name "Count" give "a1.Count", matching SaveSecureValue.
			if (key == null) return dict [name];
			return dict [key.LimitId + "." + name];
		}

		private Hashtable GetMachineStore(bool useLocal) {
			// Without permission to use storage, the signature is cleared as well, so the license
			// then validates as Invalid.
			if (!ArgumentGuard.CanUseStorage ()) {
				signature = null;
				return null;
			}
			if (machineStore == null) {
				string id = licenseId;
				object cf = storeCache [id];
				// Every caller passes useLocal true, so a missing machineStore is always loaded
				// again and any cached failure marker is ignored.
				if (cf == null || useLocal) {
					machineStore = LoadStore ("Seed" + "\0" + id, forceLocalMachine, false);
					if (machineStore == null) {
						// A failed load stores a plain object. The "as Hashtable" cast below turns
						// that marker into null.
						storeCache [id] = new object ();
					} else {
						storeCache [id] = machineStore;
					}
				} else {
					machineStore = cf as Hashtable;
				}
			}
			return machineStore;
		}

		/// <summary>
		/// Unlike the machine store, there is no way to bypass the cache here. Once a load fails,
		/// the marker keeps this id's user store null for the rest of the AppDomain.
		/// </summary>
		private Hashtable GetUserStore () {
			if (!ArgumentGuard.CanUseStorage ()) {
				signature = null;
				return null;
			}
			if (userStore == null) {
				string id = licenseId;
				string uid = "user" + "::" + id;
				object cf = storeCache [uid];
				if (cf == null) {
					userStore = LoadStore ("Seed" + "\0" + id, false, true);
					if (userStore == null) {
						storeCache [uid] = new object ();
					} else {
						storeCache [uid] = userStore;
					}
				} else {
					userStore = cf as Hashtable;
				}
			}
			return userStore;
		}

		/// <summary>
		/// Any prefers the machine store and falls back to the user store. StorageScope.Default
		/// matches no case and yields null, which is why SaveSecureValue maps it to Any first.
		/// </summary>
		private Hashtable GetStore (StorageScope where) {
			Hashtable dict = null;
			switch (where) {
			case StorageScope.Any:
				dict = defaultStore;
				if (dict == null) {
					dict = GetMachineStore (true);
					if (dict == null)
						dict = GetUserStore ();
					defaultStore = dict;
				}
				break;
			case StorageScope.Machine:
				dict = GetMachineStore (true);
				break;
			case StorageScope.User:
				dict = GetUserStore ();
				break;
			}
			return dict;
		}

		/// <summary>
		/// The parameter hides the field of the same name. Both stores are written under the same
		/// name, and the user flag picks the hive or isolated store.
		/// </summary>
		internal void FlushStorage (bool forceLocalMachine) {
			if (!storageDirty) return;
			if (machineStore != null) {
				WriteStore ("Seed" + "\0" + licenseId, machineStore, forceLocalMachine, false);
			}
			if (userStore != null) {
				WriteStore ("Seed" + "\0" + licenseId, userStore, forceLocalMachine, true);
			}
			storageDirty = false;
		}

		private void WriteStore (string name, Hashtable dict, bool forceLocalMachine, bool user) {
			WriteStoreCore (name, dict, forceLocalMachine, user, 0);
		}

		private void WriteStoreCore (string name, Hashtable dict, bool forceLocalMachine, bool user, int retry) {
			try {
				// Stores loaded for a web application carry the marker key, so they go back to
				// isolated storage even when written later from elsewhere. Any failure is
				// swallowed, and FlushStorage still clears storageDirty.
				if (LimitValueHelper.IsWebApplication || dict ["___69EFF3911DBE433EBD3361537853DD90"] != null) {
					WriteIsolatedStore (retry, name, user, forceLocalMachine, dict);
				} else {
					WriteRegistryStore (retry, name, user, forceLocalMachine, dict);
				}
			} catch { }
		}

		private void WriteIsolatedStore (int retry, string name, bool user, bool forceLocalMachine, Hashtable dict) {
			IsolatedStorageFile isf = GetIsolatedStorage (user);
			if (isf == null)
				return;
			// FileMode.Create replaces the whole file. The file name is the store name with its
			// null characters turned into underscores.
			using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream (GetStoreFileName (name), FileMode.Create, FileAccess.Write, isf)) {
				byte[] data = SerializeStore (dict);
				isfs.Write (data, 0, data.Length);
				isfs.Flush ();
			}
		}

		private void WriteRegistryStore (int retry, string name, bool user, bool forceLocalMachine, Hashtable dict) {
			// Nothing is written without permission to use storage, or while the license has never
			// been made read-only.
			if (!ArgumentGuard.CanUseStorage () || readOnlyTicks == 0) return;
			string path;
			int pos;
			// The retry value picks the scrambled key path and which part of the name around its
			// null character is kept. WriteStore always passes 0, so the full name is used.
			switch (retry) {
				case 0:
					path = "FBSGJNER\\Zvpebfbsg\\Pelcgbtencul\\EAT" + '\0'; break;
				case 1:
					return;
				case 3:
					path = "FBSGJNER\\Zvpebfbsg\\Pelcgbtencul\\EAT" + '\0';
					pos = name.IndexOf ('\0');
					if (pos > -1)
						name = name.Substring (0, pos);
					break;
				default:
					path = "FBSGJNER\\KURB\\YvprafrQngn";
					pos = name.IndexOf ('\0');
					if (pos > -1)
						name = name.Substring (pos + 1);
					break;
			}
			path = ClipboardService.Unscramble (path);
			try {
				// Before writing, a marker value for this license is created under the Explorer
				// UserAssist Count key, if it is missing. LoadRegistryStore later takes the
				// marker's presence, with no store, as a sign the stored data was removed.
				using (RegistryKey key1 = Registry.CurrentUser.OpenSubKey (@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist", true)) {
					string p2 = "{75048700-EF1F-11D0-9888-006097DEACF9}";
					RegistryKey key2;
					using (key2 = key1.OpenSubKey (p2, true)) {
						if (key2 == null)
							key2 = key1.CreateSubKey (p2);
						RegistryKey key3;
						using (key3 = key2.OpenSubKey ("Count", true)) {
							if (key3 == null)
								key3 = key2.CreateSubKey ("Count");
							string valueName = GetUserAssistValueName ();
							valueName = ClipboardService.Unscramble (valueName);
							object value = key3.GetValue (valueName);
							// The marker is written only once. It is 16 bytes: byte 0 is 1, byte 5
							// is 6, and bytes 8 to 15 hold the local time in ticks.
							if (value == null) {
								byte[] data = new byte[16];
								data[0] = 0x01;
								data[5] = 0x06;
								System.Buffer.BlockCopy (BitConverter.GetBytes (DateTime.Now.Ticks), 0, data, 8, 8);
								key3.SetValue (valueName, data, RegistryValueKind.Binary);
							}
						}
					}
				}
			} catch { }
			// Opened through the native API, so names with embedded null characters can be used.
			// The handle is always closed in the finally block.
			IntPtr openKey = OpenNativeKey (user ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, path, forceLocalMachine);
			try {
				if (openKey != IntPtr.Zero) {
					using (NativeStringBuffer us = new NativeStringBuffer (name)) {
						byte[] data = SerializeStore (dict);
						NativeMethods.SetValueKey (openKey, us.GetBuffer (), 0, 3, data, data.Length);
					}
				}
			} finally {
				if (openKey != IntPtr.Zero)
					NativeMethods.CloseKey (openKey);
			}
		}

		/// <summary>
		/// Serializes the table with BinaryFormatter, then encrypts it with Rijndael. The IV is the
		/// first 16 bytes of EmbeddedImages.ImageBytes12 and the key is the next 32.
		/// DeserializeStore must take the same slices.
		/// </summary>
		private byte[] SerializeStore (Hashtable dict) {
			byte[] data;
			using (MemoryStream ms = new MemoryStream()) {
				BinaryFormatter bf = new BinaryFormatter ();
				bf.Serialize (ms, dict);
				ms.Flush ();
				data = ms.ToArray ();
				using (Rijndael encr = new RijndaelManaged()) {
					encr.IV = new byte[IvLength];
					encr.Key = new byte[32];
					Buffer.BlockCopy (EmbeddedImages.ImageBytes12, 0, encr.IV, 0, encr.IV.Length);
					Buffer.BlockCopy (EmbeddedImages.ImageBytes12, encr.IV.Length, encr.Key, 0, encr.Key.Length);
					data = encr.CreateEncryptor ().TransformFinalBlock (data, 0, data.Length);
				}
			}
			return data;
		}

		/// <summary>
		/// 'A' plus Major is integer arithmetic in C#, so it is formatted as a number. For example,
		/// version 6.1 with revision 0 gives 71, 98 and "0", that is "71980".
		/// </summary>
		private string GetUserAssistValueName () {
			string osHex = string.Format ("{0}{1}{2:X}",
				('A' + Environment.OSVersion.Version.Major),
				('a' + Environment.OSVersion.Version.Minor),
				Environment.OSVersion.Version.Revision
				);
			// The name combines the system folder, the platform, the version digits and the
			// license id, so each license gets its own marker value. Callers pass the result
			// through Unscramble.
			return string.Format ("UEME_RUNPATH:{0}\\{1}{2}\\{3}",
				Environment.GetFolderPath (Environment.SpecialFolder.System),
				Environment.OSVersion.Platform,
				osHex,
				licenseId
				);
		}

		private Hashtable LoadStore (string name, bool forceLocalMachine, bool user) {
			// Web applications use isolated storage, and the store is tagged with the marker key
			// that WriteStoreCore checks. Everything else uses the registry.
			if (LimitValueHelper.IsWebApplication) {
				Hashtable retVal = LoadIsolatedStore (user, forceLocalMachine, name);
				retVal ["___69EFF3911DBE433EBD3361537853DD90"] = true;
				return retVal;
			} else {
				return LoadRegistryStore (user, forceLocalMachine, name);
			}
		}

		private Hashtable LoadIsolatedStore (bool user, bool forceLocalMachine, string name) {
			IsolatedStorageFile isol = GetIsolatedStorage (user);
			if (isol == null) {
				return null;
			}
			string fname = GetStoreFileName (name);
			string[] files = isol.GetFileNames (fname);
			// A missing file yields an empty table, which is written at once so the next load
			// finds it.
			if (files == null || files.Length == 0) {
				Hashtable dict = new Hashtable ();
				WriteStore (name, dict, forceLocalMachine, user);
				return dict;
			} else {
				using (IsolatedStorageFileStream fs = new IsolatedStorageFileStream (fname, FileMode.Open, FileAccess.Read, isol)) {
					// The file is copied into memory in 256-byte chunks before decryption. An
					// empty file is treated like a missing one.
					byte[] buffer = new byte[256];
					using (MemoryStream data = new MemoryStream()) {
						int count = fs.Read (buffer, 0, buffer.Length);
						while (count > 0) {
							data.Write (buffer, 0, count);
							count = fs.Read (buffer, 0, buffer.Length);
						}
						data.Flush ();
						if (data.Length == 0) {
							fs.Close ();
							Hashtable dict = new Hashtable ();
							WriteStore (name, dict, forceLocalMachine, user);
							return dict;
						} else {
							return DeserializeStore (data.ToArray (), 0);
						}
					}
				}
			}
		}

		/// <summary>
		/// For example, "Seed" + "\0" + id becomes "Seed_" + id, since the null character is not
		/// usable in a file name.
		/// </summary>
		private string GetStoreFileName (string name) {
			return name.Replace ('\0', '_');
		}

		/// <summary>
		/// Calling GetDirectoryNames makes permission or availability failures happen here, where
		/// they become null, instead of at first use.
		/// </summary>
		private IsolatedStorageFile GetIsolatedStorage (bool user) {
			IsolatedStorageFile isol = null;
			try {
				if (user) {
					isol = IsolatedStorageFile.GetUserStoreForAssembly ();
				} else {
					isol = IsolatedStorageFile.GetMachineStoreForAssembly ();
				}
				isol.GetDirectoryNames ("*.test");
				return isol;
			} catch {
				return null;
			}
		}

		/// <summary>
		/// The key is opened only, not created, when forceLocalMachine is set and the process is
		/// not an administrator. The first query passes no buffer and learns the value's size from
		/// the status and retSize.
		/// </summary>
		private Hashtable LoadRegistryStore (bool user, bool forceLocalMachine, string name) {
			string path = "FBSGJNER\\Zvpebfbsg\\Pelcgbtencul\\EAT" + '\0';
			path = ClipboardService.Unscramble (path);
			IntPtr openKey = OpenNativeKey (user ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, path, forceLocalMachine);
			try {
				if (openKey != IntPtr.Zero) {
					int retSize;
					byte[] data = null;
					using (NativeStringBuffer usApp = new NativeStringBuffer (name)) {
						int status = NativeMethods.QueryValueKey (openKey, usApp.GetBuffer (), 2, null, 0, out retSize);
						// This status leads to the missing-value branch. Any status other than the
						// one tested below ends with null.
						if (status == unchecked ((int) 0xC0000034)) {
							try {
								// An existing entry here means that the stored data has been removed
								using (RegistryKey key1 = Registry.CurrentUser.OpenSubKey (@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist")) {
									if (key1 != null) {
										string path2 = "{75048700-EF1F-11D0-9888-006097DEACF9}" + @"\Count";
										using (RegistryKey key2 = key1.OpenSubKey (path2)) {
											if (key2 != null) {
												string valueName = GetUserAssistValueName ();
												valueName = ClipboardService.Unscramble (valueName);
												object value = key2.GetValue (valueName);
												if (value != null) {
													// A missing machine store counts as tampered at
													// once. A missing user store counts only when the
													// machine store is missing too, which is checked by
													// loading it.
													bool breached = !user;
													if (user) {
														breached = LoadRegistryStore (false, forceLocalMachine, name) == null;
													}
													if (breached) {
														ActivationState context = LicenseValidator.ActiveContext;
														if (context != null) {
															context.ReportFailure ("E_SecureStorageTampered", this);
															// Outside recovery a tampered store gives null. In
															// recovery a record is added and a fresh empty store
															// is created below.
															if (!context.Options.IsRecovering) {
																return null;
															} else {
																context.AddRecord (new ValidationRecord ("M_RestoredSecureStorage", this, null, ErrorSeverity.Low));
															}
														} else {
															return null;
														}
													}
												}
											}
										}
									}
								}
							} catch {
							}
							// The empty store is written at once, so the next load finds the
							// value.
							Hashtable dict = new Hashtable ();
							WriteStore (name, dict, forceLocalMachine, user);
							return dict;
						} else if (status != unchecked ((int) 0xC0000023)) {
							return null;
						}
						// The second query fills a buffer of the size the first one reported. Any
						// non-zero status gives null.
						data = new byte[retSize];
						status = NativeMethods.QueryValueKey (openKey, usApp.GetBuffer (), 2, data, data.Length, out retSize);
						if (status != 0) {
							return null;
						}
					}
					return DeserializeStore (data, 12); // sizeof PARTIAL_KEY_VALUE_INFORMATION
				}
			} finally {
				if (openKey != IntPtr.Zero)
					NativeMethods.CloseKey (openKey);
			}
			return null;
		}

		/// <summary>
		/// The offset skips header bytes before the ciphertext. The decrypted bytes are
		/// deserialized with BinaryFormatter, and a result that is not a Hashtable gives null.
		/// </summary>
		private Hashtable DeserializeStore (byte[] data, int offset) {
			using (Rijndael encr = new RijndaelManaged()) {
				encr.IV = new byte[IvLength];
				encr.Key = new byte[32];
				Buffer.BlockCopy (EmbeddedImages.ImageBytes12, 0, encr.IV, 0, encr.IV.Length);
				Buffer.BlockCopy (EmbeddedImages.ImageBytes12, encr.IV.Length, encr.Key, 0, encr.Key.Length);
				data = encr.CreateDecryptor ().TransformFinalBlock (data, offset, data.Length - offset);
			}
			using (MemoryStream ms = new MemoryStream(data, 0, data.Length, false, true)) {
				BinaryFormatter bf = new BinaryFormatter ();
				object o = bf.Deserialize (ms);
				Hashtable retVal = o as Hashtable;
				return retVal;
			}
		}

		/// <summary>
		/// First tries the full path in one call, opening it when openOnly is set and the process
		/// is not an administrator, and creating it otherwise. On failure it walks the path one
		/// component at a time, closing each parent handle. The caller must close the returned
		/// handle.
		/// </summary>
		private IntPtr OpenNativeKey (RegistryHive target, string path, bool openOnly) {
			int disposition = 0;
			using (NativeRegistryHandle attributes = new NativeRegistryHandle ()) {
				string hiveName = GetHiveName (target);
				IntPtr hTargetBase = IntPtr.Zero;
				IntPtr hTargetKey = IntPtr.Zero;
				// A flag is added to every access mask when ProcessInfo.Current.OsVersion is above
				// 80.
				uint wowFlag = (int) ProcessInfo.Current.OsVersion > 80 ? 256u : 0u;
				attributes.Set (hiveName + '\\' + path, 64u, hTargetBase, new IntPtr (-1));
				int status;
				if (openOnly && !isAdmin) {
					status = NativeMethods.OpenKey (out hTargetKey, 0xF003Fu | wowFlag, attributes.GetAttributes ());
				} else {
					status = NativeMethods.CreateKey (ref hTargetKey, 0xF003Fu | wowFlag, attributes.GetAttributes (), 0, IntPtr.Zero, 0, ref disposition);
				}
				if (status == 0)
					return hTargetKey;

				// For example, path "A\B\C" opens hive\A, then B relative to A, then C relative to
				// B. Only the last step asks for the full access mask.
				string[] split = path.Split ('\\');
				string keyName = hiveName + '\\' + split [0];
				attributes.Set (keyName, 64u, IntPtr.Zero, IntPtr.Zero);
				status = NativeMethods.CreateKey (ref hTargetBase, 0x80020019u | wowFlag, attributes.GetAttributes (), 0, IntPtr.Zero, 0, ref disposition);

				// These two status values return a zero handle instead of throwing. Any other
				// negative status becomes an exception through Marshal.ThrowExceptionForHR.
				if (status == unchecked ((int) 0xC000000D)) {
					return IntPtr.Zero;
				}
				if (status == unchecked ((int) 0xC0000034) && !openOnly) {
					return IntPtr.Zero;
				}
				if (status < 0) Marshal.ThrowExceptionForHR (status);
				for (int i = 1; i < split.Length; i++) {
					string deeper = split [i];
					attributes.Set (deeper, 64u, hTargetBase, new IntPtr (-1));
					uint access = (i == split.Length - 1 ? 0xF003Fu : 0x20019u) | wowFlag;
					if (openOnly && !isAdmin) {
						status = NativeMethods.OpenKey (out hTargetKey, access, attributes.GetAttributes ());
					} else {
						status = NativeMethods.CreateKey (ref hTargetKey, access, attributes.GetAttributes (), 0, IntPtr.Zero, 0, ref disposition);
					}
					if (status < 0) {
						NativeMethods.CloseKey (hTargetBase);
						return IntPtr.Zero;
					}
					// The parent handle is closed once the child is open, so only the final key's
					// handle is left for the caller.
					NativeMethods.CloseKey (hTargetBase);
					hTargetBase = hTargetKey;
				}
				return hTargetKey;
			}
		}

		/// <summary>
		/// Gives the native registry root for each hive. The current user's root is built from the
		/// user's SID, and other hives give null.
		/// </summary>
		private static string GetHiveName (RegistryHive target) {
			string hiveName;
			switch (target) {
				case RegistryHive.LocalMachine:
					hiveName = @"\Registry\Machine";
					break;
				case RegistryHive.Users:
					hiveName = @"\Registry\User";
					break;
				case RegistryHive.CurrentUser:
					hiveName = @"\Registry\User\" + NativeMethods.GetCurrentUserSid ();
					break;
				default:
					hiveName = null;
					break;
			}
			return hiveName;
		}

		internal void SaveSecureValue (Limit key, string name, object value, StorageScope where) {
			if (!ArgumentGuard.CanUseStorage ())
				return;
			// Default is treated as Any here. Without permission to use storage, or without a
			// store, the value is dropped silently.
			if (where == StorageScope.Default) {
				where = StorageScope.Any;
			}
			Hashtable dict;
			try {
				dict = GetStore (where);
				if (dict == null)
					return;
			} catch (Exception e) {
				throw new SecureLicenseException ("E_CouldNotAcquireSecureStorage", e, ErrorSeverity.High);
			}
			// Only the in-memory table changes here. Nothing reaches the store until FlushStorage,
			// which storageDirty enables.
			storageDirty = true;
			if (key == null) {
				dict [name] = value;
			} else {
				dict [key.LimitId + "." + name] = value;
			}
			try {
				string path = GetRegistryPath ();
				RegistryKey key1 = null;
				try {
					// The value is also copied into a per-license registry key. The machine hive
					// is tried first with open-only access, then the current user hive, and errors
					// are ignored.
					IntPtr rootKey = OpenNativeKey (RegistryHive.LocalMachine, path, true);
					if (rootKey == IntPtr.Zero) {
						rootKey = OpenNativeKey (RegistryHive.CurrentUser, path, false);
						if (rootKey != IntPtr.Zero) {
							NativeMethods.CloseKey (rootKey);
							key1 = Registry.CurrentUser.OpenSubKey (path, true);
						}
					} else {
						NativeMethods.CloseKey (rootKey);
						key1 = Registry.LocalMachine.OpenSubKey (path, true);
					}
					if (key1 != null) {
						// The value name is the hex form of the name's hash code. Null deletes the
						// value, and anything else is stored as Base64 of the UTF-16 bytes of
						// value.ToString().
						string valueName = name.GetHashCode ().ToString ("X");
						if (value == null) {
							key1.DeleteValue (valueName);
						} else {
							key1.SetValue (valueName, Convert.ToBase64String (Encoding.Unicode.GetBytes (value.ToString ())));
						}
					}
				} finally {
					if (key1 != null) {
						key1.Close ();
					}
				}
			} catch {
			}
		}

		/// <summary>
		/// An unscrambled prefix followed by the license id gives each license its own key.
		/// </summary>
		private string GetRegistryPath() {
			return ClipboardService.Unscramble ("FBSGJNER\\KURB VAP\\Yvprafrf\\") + LicenseId;
		}

		/// <summary>
		/// Resets ArgumentGuard for this assembly first. Clearing CachedValues empties the entry
		/// shared by every instance with the same id.
		/// </summary>
		internal void ClearCache () {
			ArgumentGuard.Reset (typeof(SecureLicense).Assembly);
			CachedValues.Clear ();
		}

		/// <summary>
		/// Gets the monitor of a named <see cref="TimeLimit"/>.
		/// </summary>
		/// <seealso cref="TimeLimit.Name"/>
		public TimeLimitMonitor GetTimeLimit(string name) {
			// Returns null when no limit has that name or the limit is not a TimeLimit. Reading
			// Limits requires the license to be decrypted.
			TimeLimit limit = Limits [name] as TimeLimit;
			if (limit == null) {
				return null;
			}
			return limit.GetMonitor ();
		}

		/// <summary>
		/// Gets the monitor of the first <see cref="TimeLimit"/> of the license.
		/// </summary>
		public TimeLimitMonitor GetDefaultTimeLimit() {
			// The first TimeLimit found, searched with the same flag HasTrialLimit uses. Null when
			// there is none.
			TimeLimit limit = Limits.FindByType (typeof(TimeLimit), true) as TimeLimit;
			if (limit == null) {
				return null;
			}
			return limit.GetMonitor ();
		}

		/// <summary>
		/// Gets the monitor of a named <see cref="UseLimit"/>.
		/// </summary>
		/// <seealso cref="UseLimit.Name"/>
		public UseMonitor GetUseLimit (string name) {
			// As GetTimeLimit, but for UseLimit: null when the name is missing or names another
			// limit type.
			UseLimit limit = Limits [name] as UseLimit;
			if (limit == null) {
				return null;
			}
			return limit.GetMonitor ();
		}

		/// <summary>
		/// Gets the monitor of the first <see cref="UseLimit"/> of the license.
		/// </summary>
		public UseMonitor GetDefaultUseLimit() {
			// The first UseLimit found, or null.
			UseLimit limit = Limits.FindByType (typeof(UseLimit), true) as UseLimit;
			if (limit == null) {
				return null;
			}
			return limit.GetMonitor ();
		}

		/// <summary>
		/// The added or removed item arrives in args.Index. Other actions leave the subscriptions
		/// as they are.
		/// </summary>
		public void UpdateChangeSubscription (CollectionChangedArgs args) {
			IChange change = args.Index as IChange;
			if (args.Action == CollectionChangeAction.Add) {
				if (childChangedHandler == null)
					childChangedHandler = OnChildChanged;
				change.Changed += childChangedHandler;
			} else if (args.Action == CollectionChangeAction.Remove) {
				change.Changed -= childChangedHandler;
			}
		}

		/// <summary>
		/// Returns whether the data of the current serial number contains the given flags.
		/// </summary>
		public bool HasFlag (LicenseFlags2 bits) {
			// Every requested bit must be set in data byte 0. For example, bits 0x06 against 0x07
			// give true and against 0x04 give false. Bits above the low eight can never match.
			EnsureDecrypted ();
			if (serialInfo.SerialNumber == null || serialData == null) return false;
			return (serialData [0] & (int) bits) == (int) bits;
		}

		/// <summary>
		/// Returns whether the current serial number enables the given limit type.
		/// </summary>
		public bool HasFeature (string limitType) {
			EnsureDecrypted ();
			// A limit type's position in LimitTypes picks its bit. For example, index 2 tests 1 <<
			// 2, that is 4. An index of 8 or more therefore always reads false.
			int bitIndex = serialInfo.LimitTypes.IndexOf (limitType);
			if (bitIndex == -1) {
				return false;
			} else {
				return HasFlag ((LicenseFlags2) (1 << bitIndex));
			}
		}

		/// <summary>
		/// Opens a stream to the license with the given id.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static Stream OpenStream (ref string id) {
			// Passes the id by reference, so the helper can change the caller's id.
			return LimitValueHelper.OpenLicenseStream (ref id, null);
		}

		/// <summary>
		/// Shows the registration form for the given component and returns the license that results from it.
		/// </summary>
		public SecureLicense RegisterComponent (object instance, Type instanceType, LicenseValidationOptions callback) {
			// Either the instance or the type must be given. The type is taken from the instance
			// when it is missing.
			if (instanceType == null && instance == null) throw new ArgumentNullException ("instance");
			if (instanceType == null) instanceType = instance.GetType ();
			ActivationState context = null;
			try {
				// The stack trace skips this method's own frame. Every license in the file is then
				// decrypted, so their limits can be searched.
				context = new ActivationState (System.ComponentModel.LicenseManager.CurrentContext, instanceType, instance, callback, new StackTrace (1, false));
				foreach (SecureLicense ocl in LicenseFile.Licenses) {
					context.TryDecrypt (ocl);
				}
				// Uses this license's RegistrationLimit. Otherwise, when this license can be
				// unlocked, it takes the first one from a license in the same file that cannot be.
				// With neither, it returns null.
				RegistrationLimit limit = Limits [typeof (RegistrationLimit)] as RegistrationLimit;
				if (limit == null) {
					if (CanUnlock) {
						foreach (SecureLicense ocl in LicenseFile.Licenses) {
							if (!ocl.CanUnlock) {
								limit = ocl.Limits [typeof (RegistrationLimit)] as RegistrationLimit;
								if (limit != null) {
									break;
								}
							}
						}
					}
					if (limit == null) {
						return null;
					}
				}
				// When the caller gave no registration values, they are filled from
				// RegistrationInfo without overwriting, and any upgrade serial number is cleared.
				if (callback == null || callback.RegistrationValues.Count == 0) {
					foreach (DictionaryEntry de in RegistrationInfo) {
						if (!context.Options.RegistrationValues.ContainsKey (de.Key as string)) {
							context.Options.RegistrationValues [de.Key as string] = de.Value as string;
						}
					}
					context.Options.RegistrationValues ["upgradeserialnumber"] = null;
				}
				context.Options.RegistrationValues ["suggestedupgradeserialnumber"] = SerialNumberValue;
				context.Items ["ManualRegistration"] = true;
				// Only the Retry2 result with a selected license leads to a new license, taken
				// from RetryAndAccept. The context is released on every path.
				if (limit.ShowRegistrationForm (context) == PanelResult.Retry2) {
					if (context.SelectedLicense != null) {
						return LicenseValidator.RetryAndAccept (context);
					}
				}
			} finally {
				if (context != null) {
					context.Release ();
				}
			}
			return null;
		}

		/// <summary>
		/// Checks a given type name against the classes of the license.
		/// </summary>
		public bool IsComponentLicensed (string name) {
			// An empty class list or a "*" entry covers every component. Otherwise the type's full
			// name must be listed.
			return classes.Count == 0 || classes.ContainsName ("*")  || classes.ContainsName (name);
		}

		/// <summary>
		/// The whole license is stored as a single XML string with no secret, so encrypted data is
		/// carried as cached ciphertext or as plain data.
		/// </summary>
		[SecurityPermissionAttribute (SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
		void ISerializable.GetObjectData (SerializationInfo info, StreamingContext context) {
			info.AddValue ("SecureLicense", ToXmlString ());
		}
		/// <summary>
		/// Builds only the limit collection and then loads from the stored string. Without a
		/// secret, encrypted data stays encrypted, and no shutdown handlers are attached on this
		/// path.
		/// </summary>
		private SecureLicense (SerializationInfo info, StreamingContext context) {
			limits = new LimitCollection (this, this);
			LoadFromString (info.GetValue ("SecureLicense", typeof (string)) as string);
		}
		/// <summary>
		/// LastAccess starts at the creation time and is updated on each CachedValues read.
		/// Eviction compares it in UTC.
		/// </summary>
		private sealed class CacheEntry {
			public Hashtable Values = new Hashtable ();
			public DateTime LastAccess = DateTime.UtcNow;
		}
	}
}
