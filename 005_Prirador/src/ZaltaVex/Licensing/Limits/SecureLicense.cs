/*
 * Models one license: its limits, values, serial-number data, resources and policy flags, read
 * from and written to a License XML element. The policy block can be stored Rijndael-encrypted in
 * a Data element and is decrypted on demand through EnsureDecrypted. Changes raised by the child
 * collections and the serial info are funnelled through OnChanged, which marks the license dirty
 * and drops cached ciphertext so the next WriteXml re-encrypts. After MakeReadOnly the guarded
 * setters throw. Validate checks the serial number, the class list and the limits against a
 * LicenseValidator. Per-license session data and check caches live in static tables keyed by
 * licenseId.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml;
namespace ZaltaVex.Licensing.Limits
{
	/// <summary>
	/// Binary serialization stores the whole license as one XML string; see GetObjectData and the
	/// private deserialization constructor.
	/// </summary>
	[Serializable, ComVisible(true)]
	internal sealed class SecureLicense: License, ISerializable, IChange {
		/// <summary>
		/// MinVersion and CurrentVersion are the same value, so the Version setter accepts exactly
		/// 3.0 and ReadXml accepts 3.0 or higher.
		/// </summary>
		static internal readonly System.Version MinVersion = new System.Version(3, 0);
		static internal readonly System.Version[] SupportedVersions = new System.Version[] { MinVersion };
		public static readonly System.Version CurrentVersion = MinVersion;

		/// <summary>
		/// Shared by all instances and keyed by licenseId, so two objects loaded for the same
		/// license share one SessionEntry; pruned in SessionData once it holds more than 20
		/// entries.
		/// </summary>
		private static Hashtable sessions = new Hashtable();
		/// <summary>
		/// DecryptData compares this against the first bytes of decrypted plaintext, which WriteXml
		/// always opens with a Root element.
		/// </summary>
		private static readonly byte[] RootHeader = new byte[] { 60, 82, 111, 111, 116, 62 }; // <Root>
		/// <summary>
		/// Keyed by licenseId and shared across instances; GetCheckCache reads and replaces entries
		/// here.
		/// </summary>
		private static Hashtable checkCaches = new Hashtable();

		private const int KeySize = 16;

		/// <summary>
		/// Base64 ciphertext text of the Data element, including its line-wrapping whitespace;
		/// cleared whenever the license turns dirty so that the next keyed WriteXml re-encrypts
		/// instead of reusing stale text.
		/// </summary>
		private string encryptedData;
		/// <summary>
		/// While this holds any item, OnChanged treats every change, even metadata-only ones, as
		/// dirtying.
		/// </summary>
		internal ArrayList pendingChanges;
		/// <summary>
		/// Bytes from the last successful TryReadCode in ValidateSerial: byte 0 holds the feature
		/// bits used by HasFeature, and from index 1 on it is read in groups of four.
		/// </summary>
		private byte[] flagData;
		/// <summary>
		/// When set, Dispose keeps the exit handlers attached and StartBackgroundCheck may start a
		/// thread.
		/// </summary>
		private bool hasBackgroundCheck;
		internal bool isLicensed;

		private ChangeHandler changed;
		private ChangeHandler childChangedHandler;
		private EventHandler exitHandler;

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
		private string licenseType;
		private bool adminChecked;
		private bool isAdmin;
		private SerialNumberInfo serialNumberInfo;
		private bool unlockBySerial;
		private bool isEncrypted;
		private bool isTemplate;
		private SessionEntry sessionEntry;
		private bool isReadOnly;
		/// <summary>
		/// Set by MakeReadOnly; Validate returns Invalid while it is still zero.
		/// </summary>
		private long readOnlyTicks;
		private bool serialChanged;
		private bool forceTemplate;
		private bool isValidating;
		private bool isDecrypting;
		private System.Threading.Thread backgroundThread;
		private Hashtable checkCache;

		/// <summary>
		/// Starts true so a new license is encrypted the first time it is written with a key.
		/// </summary>
		private bool isDirty = true;
		private System.Version version = CurrentVersion;
		/// <summary>
		/// Fresh GUID in "N" form (32 hex digits, no dashes); also the key into the static sessions
		/// and checkCaches tables.
		/// </summary>
		private string licenseId = Guid.NewGuid().ToString("N");
		private LicenseValuesDictionary editorState = new LicenseValuesDictionary();
		private AdminRequirement requireAdmin = AdminRequirement.FirstRun;
		private bool demandAuthenticationForWeb = true;
		private bool disallowImpersonationForWeb = true;
		private SecureStorageRequirement failOnNoSecureStorage = SecureStorageRequirement.Required;
		private bool hardFailureIfFormShown = true;

		/// <summary>
		/// Adding and removing handlers lock this instance so concurrent subscribers do not lose
		/// updates to the delegate.
		/// </summary>
		event ChangeHandler IChange.Changed {
			add {
				lock(this as object) {
					changed += value;
				}
			}
			remove {
				lock(this as object) {
					changed -= value;
				}
			}
		}

		/// <summary>
		/// Builds the change args for a child collection and pushes the collection onto args.dwa
		/// before handing them to OnChanged, so listeners can see which collection the change came
		/// through.
		/// </summary>
		private void OnCollectionChanged(object sender, string name, object oldValue, CollectionChangeAction action) {
			if(changed != null) {
				ChangeEventArgs args = new ChangeEventArgs(name, this, oldValue, action);
				args.dwa.Push(sender);
				OnChanged(args);
			}
		}

		private void OnPropertyChanged(string name) {
			if(changed != null) {
				ChangeEventArgs args = new ChangeEventArgs(name, this);
				OnChanged(args);
			}
		}

		/// <summary>
		/// Central change sink. While decrypting it does nothing, not even notify, because
		/// ReadProperties is refilling fields. During validation, or while pendingChanges is
		/// non-empty, every change dirties the license. Otherwise the listed names are not treated
		/// as dirtying: KeyName, Signature, MetaValues, RegistrationInfo and EditorState are all
		/// written by WriteXml outside the encrypted Data element, so existing ciphertext stays
		/// valid. Any other name clears encryptedData.
		/// </summary>
		private void OnChanged(ChangeEventArgs args) {
			if(isDecrypting) return;
			if(isValidating || (pendingChanges != null && pendingChanges.Count > 0)) {
				isDirty = true;
				encryptedData = null;
			} else {
				switch(args.dvw) {
					case "EditorState":
					case "MetaValues":
					case "RegistrationInfo":
					case "Signature":
					case "IsNew":
					case "KeyName":
						break;
					default:
						isDirty = true;
						encryptedData = null;
						break;
				}
			}
			if(changed != null)
				changed(this, args);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ClearEncryptedData() {
			encryptedData = null;
		}

		/// <summary>
		/// Exit hooks let OnExit stop a waiting background thread when the domain unloads, the
		/// process exits or the WinForms application quits.
		/// </summary>
		public SecureLicense() {
			InitializeCollections();
			exitHandler = new EventHandler(OnExit);
			AppDomain.CurrentDomain.DomainUnload += exitHandler;
			AppDomain.CurrentDomain.ProcessExit += exitHandler;
			System.Windows.Forms.Application.ApplicationExit += exitHandler;
		}

		/// <summary>
		/// Shared by both constructors. Each collection's Changed event is routed to a handler that
		/// names the collection for OnChanged; the Limits and Resources handlers also attach to
		/// added children via HookCollectionChanged.
		/// </summary>
		private void InitializeCollections() {
			limits = new LimitCollection(this, this);
			limits.Initialize();
			limits.Changed += new NodeChangedHandler(OnLimitsChanged);
			values = new LicenseValuesDictionary();
			values.Changed += new NodeChangedHandler(OnValuesChanged);
			metaValues = new LicenseValuesDictionary();
			metaValues.Changed += new NodeChangedHandler(OnMetaValuesChanged);
			registrationInfo = new LicenseValuesDictionary();
			registrationInfo.Changed += new NodeChangedHandler(OnRegistrationInfoChanged);
			classes = new StringCollection();
			classes.Changed += new NodeChangedHandler(OnClassesChanged);
			resources = new LicenseResourceCollection();
			resources.Changed += new NodeChangedHandler(OnResourcesChanged);
			serialNumberInfo = new SerialNumberInfo(this);
			((IChange)serialNumberInfo).Changed += new ChangeHandler(OnSerialNumberInfoChanged);
		}

		/// <summary>
		/// Forwards serial-number changes with the serial info pushed onto the args path.
		/// </summary>
		private void OnSerialNumberInfoChanged(object sender, ChangeEventArgs args) {
			args.dwa.Push(sender);
			OnChanged(args);
		}

		private void OnRegistrationInfoChanged(object sender, NodeEventArgs e) {
			OnCollectionChanged(sender, "RegistrationInfo", e.dwv, e.dww);
		}

		private void OnLimitsChanged(object sender, NodeEventArgs e) {
			// EnsureWritable runs before notification, so editing limits on a read-only or
			// still-encrypted license throws and no change event is raised.
			EnsureWritable();
			OnCollectionChanged(sender, "Limits", e.dwv, e.dww);
			HookCollectionChanged(e);
		}

		/// <summary>
		/// Receives changes from individual limits or resources hooked in HookCollectionChanged;
		/// the child is pushed onto the path before forwarding.
		/// </summary>
		private void OnChildChanged(object sender, ChangeEventArgs args) {
			args.dwa.Push(sender);
			OnChanged(args);
		}

		private void OnMetaValuesChanged(object sender, NodeEventArgs e) {
			OnCollectionChanged(sender, "MetaValues", e.dwv, e.dww);
		}

		private void OnValuesChanged(object sender, NodeEventArgs e) {
			OnCollectionChanged(sender, "Values", e.dwv, e.dww);
		}

		private void OnClassesChanged(object sender, NodeEventArgs e) {
			OnCollectionChanged(sender, "Classes", e.dwv, e.dww);
		}

		private void OnResourcesChanged(object sender, NodeEventArgs e) {
			// Same guard as for limits: resources cannot change on a read-only or still-encrypted
			// license.
			EnsureWritable();
			OnCollectionChanged(sender, "Resources", e.dwv, e.dww);
			HookCollectionChanged(e);
		}

		/// <summary>
		/// Under the global LicenseLocks lock, tries to dispose the limit collection; with
		/// SpinOnDispose it retries until TryDispose succeeds, otherwise a failed try leaves the
		/// limits in place. On success the license becomes writable again, loses its signature and
		/// drops all limits. The exit handlers are detached unless a background check was
		/// requested.
		/// </summary>
		public override void Dispose() {
			lock(LicenseLocks.SyncRoot) {
				bool disposed = limits.TryDispose();
				if(!disposed && LicenseLocks.SpinOnDispose)
					while(!disposed) disposed = limits.TryDispose();
				if(disposed) {
					isReadOnly = false;
					signature = null;
					foreach(Limit limit in limits) limit.Dispose();
					limits.Clear();
					GC.SuppressFinalize(this);
				}
			}
			if(!hasBackgroundCheck) {
				AppDomain.CurrentDomain.DomainUnload -= exitHandler;
				AppDomain.CurrentDomain.ProcessExit -= exitHandler;
				System.Windows.Forms.Application.ApplicationExit -= exitHandler;
			}
		}

		/// <summary>
		/// Detaches itself from all three events first, so a later exit event does not run it
		/// again, then aborts the background thread only when it is in a wait, sleep or join state.
		/// </summary>
		private void OnExit(object sender, EventArgs e) {
			AppDomain.CurrentDomain.DomainUnload -= exitHandler;
			AppDomain.CurrentDomain.ProcessExit -= exitHandler;
			System.Windows.Forms.Application.ApplicationExit -= exitHandler;
			lock(LicenseLocks.SyncRoot) {
				if(backgroundThread != null && backgroundThread.ThreadState == System.Threading.ThreadState.WaitSleepJoin)
					backgroundThread.Abort();
			}
		}

		public string KeyName {
			get { return keyName; }
			set {
				// Passes true so the key name can be set while the license is still encrypted;
				// keyName is an attribute outside Data and does not need the decrypted properties.
				CheckWritable(true);
				if(keyName != value) {
					keyName = value;
					OnPropertyChanged("KeyName");
				}
			}
		}

		/// <summary>
		/// No writability check here, so a read-only license can still be signed or unsigned;
		/// setting a non-null value also raises IsNew. Neither name dirties the license in
		/// OnChanged.
		/// </summary>
		public string Signature {
			get { return signature; }
			set {
				if(signature != value) {
					signature = value;
					OnPropertyChanged("Signature");
					if(signature != null)
						OnPropertyChanged("IsNew");
				}
			}
		}

		public System.Version Version {
			get { return version; }
			set {
				EnsureWritable();
				// With MinVersion equal to CurrentVersion, any value other than 3.0 throws
				// E_InvalidVersion.
				if(value < MinVersion || value > CurrentVersion)
					throw new SecureLicenseException("E_InvalidVersion", new object[] { CurrentVersion });
				if(version != value) {
					version = value;
					OnPropertyChanged("Version");
				}
			}
		}

		public string Comments {
			get { return comments; }
			set {
				EnsureWritable();
				if(comments != value) {
					comments = value;
					OnPropertyChanged("Comments");
				}
			}
		}

		public LicenseFile LicenseFile {
			get { return licenseFile; }
		}

		/// <summary>
		/// Name and Organization are views onto RegistrationInfo entries, so they change without
		/// writability checks and without dirtying the encrypted data.
		/// </summary>
		public string Name {
			get { return RegistrationInfo["Name"]; }
			set { RegistrationInfo["Name"] = value; }
		}

		public string Organization {
			get { return RegistrationInfo["Organization"]; }
			set { RegistrationInfo["Organization"] = value; }
		}

		public string LicenseId {
			get { return licenseId; }
			set {
				EnsureWritable();
				if(licenseId != value) {
					// The null check sits inside the inequality test, so assigning null to an
					// already null id (only possible after ReadXml) does not throw.
					if(value == null)
						throw new ArgumentNullException("LicenseId", LicenseMessages.GetString("E_PropertyCannotBeNull", new object[] { "LicenseId" }));
					licenseId = value;
					OnPropertyChanged("LicenseId");
				}
			}
		}

		/// <summary>
		/// Uses the attached license file's XML when there is one; otherwise this license alone,
		/// written without a key, so unencrypted properties come out in plain text and encrypted
		/// ones as the cached Data.
		/// </summary>
		public override string LicenseKey {
			get {
				if(licenseFile == null)
					return ToXmlString();
				return licenseFile.ToXml();
			}
		}

		/// <summary>
		/// Limits, Values, Resources and the other decrypt-first getters throw
		/// E_LicenseStillEncrypted when no key resolver can decrypt the license.
		/// </summary>
		public LimitCollection Limits {
			get {
				EnsureDecrypted();
				return limits;
			}
		}

		/// <summary>
		/// Classes, MetaValues, EditorState and RegistrationInfo are stored outside Data, so they
		/// are available without decryption.
		/// </summary>
		public StringCollection Classes { get { return classes; } }

		public LicenseValuesDictionary Values {
			get {
				EnsureDecrypted();
				return values;
			}
		}

		public LicenseValuesDictionary MetaValues { get { return metaValues; } }

		[EditorBrowsable(EditorBrowsableState.Never)]
		public LicenseValuesDictionary EditorState {
			get { return editorState; }
		}

		public LicenseValuesDictionary RegistrationInfo { get { return registrationInfo; } }

		public LicenseResourceCollection Resources {
			get {
				EnsureDecrypted();
				return resources;
			}
		}

		public string EulaAddress {
			get { return eulaAddress; }
			set {
				EnsureWritable();
				if(eulaAddress != value) {
					// The address is checked by CodecUtil.CheckUrl only when it actually changes.
					CodecUtil.CheckUrl(value, true);
					eulaAddress = value;
					OnPropertyChanged("EulaAddress");
				}
			}
		}

		public string LicenseType {
			get {
				EnsureDecrypted();
				return licenseType;
			}
			set {
				EnsureWritable();
				if(licenseType != value) {
					licenseType = value;
					// The change is announced as "Type", which is not in OnChanged's skip list, so
					// it dirties the license.
					OnPropertyChanged("Type");
				}
			}
		}

		public AdminRequirement RequireAdmin {
			get { return requireAdmin; }
			set {
				EnsureWritable();
				if(requireAdmin != value) {
					requireAdmin = value;
					// Announced under the name "RequiredAdminOnFirstRun".
					OnPropertyChanged("RequiredAdminOnFirstRun");
				}
				requireAdmin = value;
			}
		}

		public bool DemandAuthenticationForWeb {
			get { return demandAuthenticationForWeb; }
			set {
				EnsureWritable();
				if(demandAuthenticationForWeb != value) {
					demandAuthenticationForWeb = value;
					OnPropertyChanged("DemandAuthenticationForWeb");
				}
			}
		}

		public bool DisallowImpersonationForWeb {
			get { return disallowImpersonationForWeb; }
			set {
				EnsureWritable();
				if(disallowImpersonationForWeb != value) {
					disallowImpersonationForWeb = value;
					OnPropertyChanged("DisallowImpersonationForWeb");
				}
			}
		}

		public SecureStorageRequirement FailOnNoSecureStorage {
			get {
				EnsureDecrypted();
				return failOnNoSecureStorage;
			}
			set {
				EnsureWritable();
				if(failOnNoSecureStorage != value) {
					failOnNoSecureStorage = value;
					OnPropertyChanged("FailOnNoSecureStorage");
				}
			}
		}

		public SerialNumberInfo SerialNumberInfo {
			get {
				EnsureDecrypted();
				return serialNumberInfo;
			}
		}

		/// <summary>
		/// The setter has no writability check of its own; any rules come from
		/// SerialNumberInfo.Number.
		/// </summary>
		public string SerialNumber {
			get {
				EnsureDecrypted();
				return serialNumberInfo.Number;
			}
			set {
				serialNumberInfo.Number = value;
			}
		}

		public bool UnlockBySerial {
			get {
				EnsureDecrypted();
				return unlockBySerial;
			}
			set {
				EnsureWritable();
				if(unlockBySerial != value) {
					unlockBySerial = value;
					OnPropertyChanged("UnlockBySerial");
				}
			}
		}

		public bool HardFailureIfFormShown {
			get { return hardFailureIfFormShown; }
			set {
				EnsureWritable();
				if(hardFailureIfFormShown != value) {
					hardFailureIfFormShown = value;
					OnPropertyChanged("HardFailureIfFormShown");
				}
			}
		}

		public bool IsEncrypted { get { return isEncrypted; } }

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool IsTemplate {
			get { return isTemplate; }
			set {
				EnsureWritable();
				if(isTemplate != value) {
					isTemplate = value;
					OnPropertyChanged("IsTemplate");
				}
			}
		}

		/// <summary>
		/// Lazily binds this instance to the shared SessionEntry for its licenseId. When a new
		/// entry pushes the table past 20, entries idle longer than the timeout are dropped; the
		/// timeout is 60 minutes, or the ASP.NET session timeout if that is longer. For example,
		/// with 21 entries and a 60-minute timeout, an entry last read 90 minutes ago is removed,
		/// while the new entry, stamped now, stays. Each read refreshes LastAccessUtc. Callers that
		/// ArgumentGuard reports as neither a Limit nor trusted get null, and the signature is
		/// cleared, which makes Validate fail.
		/// </summary>
		public Hashtable SessionData {
			get {
				if(sessionEntry == null) {
					SessionEntry entry = sessions[licenseId] as SessionEntry;
					if(entry == null) {
						entry = new SessionEntry();
						sessions[licenseId] = entry;
						if(sessions.Count > 20) {
							int timeout = 60;
							try {
								if(LicenseConverter.IsWebApplication && System.Web.HttpContext.Current.Session.Timeout > timeout)
									timeout = System.Web.HttpContext.Current.Session.Timeout;
							} catch { }
							ArrayList expired = new ArrayList();
							foreach(DictionaryEntry item in sessions) {
								if(((SessionEntry)item.Value).LastAccessUtc.AddMinutes(timeout) < DateTime.UtcNow)
									expired.Add(item.Key);
							}
							foreach(object key in expired) sessions.Remove(key);
						}
					}
					sessionEntry = entry;
				}

				sessionEntry.LastAccessUtc = DateTime.UtcNow;
				if(!ArgumentGuard.IsCallerType(typeof(Limit)) && !ArgumentGuard.IsCallerTrusted()) {
					signature = null;
					return null;
				}
				return sessionEntry.Data;
			}
		}

		public bool HasLicenseFile {
			// True only when a license file is attached and reports itself as belonging to the
			// current assembly.
			get { return licenseFile != null && licenseFile.IsCurrentAssembly; }
		}

		public bool IsReadOnly {
			get { return isReadOnly; }
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool IsUnsigned {
			get { return signature == null; }
		}

		public bool IsTrial {
			// Reading Limits decrypts first, so this and the other limit-based checks can throw on
			// an encrypted license.
			get { return !(Limits.FindByType(typeof(TrialLimit), true) == null); }
		}

		public bool IsUpgrade {
			get { return !(Limits.FindByType(typeof(UpgradeLimit), true) == null); }
		}

		public bool HasSerialNumber {
			get {
				EnsureDecrypted();
				// Requires serial unlocking to be enabled and a number set that differs from
				// SerialNumberInfo.DefaultNumber.
				return UnlockBySerial && SerialNumber != null && SerialNumber != SerialNumberInfo.DefaultNumber;
			}
		}

		public bool IsSerialChanged {
			get { return HasSerialNumber && serialChanged; }
		}

		public bool HasActiveActivation {
			get {
				// True as soon as any activation limit found by the search reports IsActivated;
				// false when there are none.
				Limit[] activations = Limits.FindAllByType(typeof(ActivationLimit), true);
				if(activations == null || activations.Length == 0) return false;
				foreach(Limit limit in activations) {
					ActivationLimit activation = (ActivationLimit)limit;
					if(activation.IsActivated)
						return true;
				}
				return false;
			}
		}

		public bool HasActivation {
			get { return !(Limits.FindByType(typeof(ActivationLimit)) == null); }
		}

		public bool ForceTemplate {
			// Reads true whenever the license itself is a template, whatever was assigned here.
			get { return forceTemplate || isTemplate; }
			set { forceTemplate = value; }
		}

		/// <summary>
		/// Runs the serial-number, class-list and limit checks under isValidating, so every change
		/// made during validation dirties the license. A serial picked from candidates is kept only
		/// if the limits then pass; otherwise the previous number is put back. The result also
		/// depends on the license being signed and having been made read-only.
		/// </summary>
		internal ValidationResult Validate(LicenseValidator context) {
			EnsureDecrypted();
			isValidating = true;
			string oldSerial = null;
			bool oldRequested = SerialNumberInfo.WasRequested;
			bool requested = false;
			ValidationResult result;
			try {
				// Records this license as the one being validated only if none is set yet.
				if(limits.ValidatingLicense == null) limits.ValidatingLicense = this;
				oldSerial = serialNumberInfo.Number;
				if(unlockBySerial) {
					// Looks for a new serial when the options ask for one, when none is stored, or
					// when the stored one came from a request; otherwise the stored number is
					// revalidated in the else branch.
					if(context.Options.RequestNewSerialNumber || serialNumberInfo.Number == null || serialNumberInfo.WasRequested) {
						string serial = null;
						string[] candidates = context.Options.SerialNumbers;
						if(candidates != null) {
							foreach(string candidate in candidates) {
								// The first option candidate that validates wins; the current
								// number is skipped unless it was itself requested, so a request
								// really picks a different serial.
								if(candidate != null && (serialNumberInfo.WasRequested || candidate != serialNumberInfo.Number) && ValidateSerial(context, candidate) == ValidationResult.Valid) {
									serial = candidate;
									requested = true;
									break;
								}
							}
						}
						if(serial == null) {
							// Falls back to serials configured on the server, first under the
							// licensed assembly's name and then under the handler's product name.
							candidates = ServerSettings.GetSerialNumbers(context.LicensedType.Assembly.GetName().Name);
							if(candidates == null && context.Handler.ProductName != null)
								candidates = ServerSettings.GetSerialNumbers(context.Handler.ProductName);
							if(candidates != null) {
								foreach(string candidate in candidates) {
									if(candidate != null && (serialNumberInfo.WasRequested || candidate != serialNumberInfo.Number) && ValidateSerial(context, candidate) == ValidationResult.Valid) {
										serial = candidate;
										requested = true;
										break;
									}
								}
							}
						}
						if(serial == null || serial.Length == 0) {
							// If the last recorded error is already E_InvalidSerialNumber, that
							// more specific error is kept and Invalid is returned without adding
							// another.
							if(context.LastRecord == null || context.LastRecord.ErrorId != "E_InvalidSerialNumber")
								return context.ReportError(context.Options.RequestNewSerialNumber ? "E_RequestingNewSerialNumber" : "E_MissingSerialNumber", this, null, ErrorSeverity.Low, new object[0]);
							return ValidationResult.Invalid;
						}
						// Adopting a different serial records whether it came from a request and
						// flags the change for IsSerialChanged.
						if(serialNumberInfo.Number != serial) {
							serialNumberInfo.Number = serial;
							serialNumberInfo.WasRequested = requested;
							serialChanged = true;
						}
					} else {
						if(serialNumberInfo.Number == null)
							return context.ReportError("E_MissingSerialNumber", this, null, ErrorSeverity.Low, new object[0]);
						result = ValidateSerial(context, serialNumberInfo.Number);
						if(result != ValidationResult.Valid) return result;
					}
				}

				// The licensed type must appear in the class list unless that list is empty or
				// holds "*".
				if(!ContainsComponent(context.LicensedType.FullName))
					return context.ReportMessage("E_NoComponentInLicense", this, new object[] { context.LicensedType });

				result = limits.Validate(context);

				// An unsigned license, or one never made read-only, fails here after any limit
				// checks, and a newly chosen serial and its requested flag are restored.
				if(signature == null || readOnlyTicks == 0) {
					if(serialNumberInfo.Number != oldSerial) {
						serialNumberInfo.Number = oldSerial;
						serialNumberInfo.WasRequested = oldRequested;
					}
					return ValidationResult.Invalid;
				}

				// A successful activation deactivates, without saving, every other license in the
				// same file that the validator can unlock, and marks this license dirty.
				if(context.Values["SuccessActivation"] != null && result == ValidationResult.Valid) {
					foreach(SecureLicense license in LicenseFile.Licenses) {
						if(context.TryUnlock(license) && license != this) license.Deactivate(false);
					}
					isDirty = true;
				} else if(result == ValidationResult.Invalid || result == ValidationResult.Canceled) {
					// On failure or cancellation only the number is restored; WasRequested keeps
					// the value set above.
					if(serialNumberInfo.Number != oldSerial)
						serialNumberInfo.Number = oldSerial;
				}

				return result;
			} finally {
				isValidating = false;
			}
		}

		/// <summary>
		/// TryReadCode decodes the serial into SerialNumberInfo.Seed and flagData. The seed must
		/// lie in [MinSeed, MaxSeed] on the SeedStep grid: with MinSeed 100 and SeedStep 5, seed
		/// 115 passes because (115 - 100) % 5 is 0, while 117 fails. Each non-zero four-byte group
		/// of flags, starting at index 1, names a limit by the top five bits of its fourth byte;
		/// that limit must be an IExtendableLimit and accept ApplySerial with the group's offset.
		/// </summary>
		private ValidationResult ValidateSerial(LicenseValidator context, string serial) {
			if(!context.TryReadCode(serial, serialNumberInfo, out serialNumberInfo.Seed, out flagData))
				return context.ReportMessage("E_InvalidSerialNumber", this, new object[] { serial });

			if(serialNumberInfo.Seed < serialNumberInfo.MinSeed || serialNumberInfo.Seed > serialNumberInfo.MaxSeed || (serialNumberInfo.Seed - serialNumberInfo.MinSeed) % serialNumberInfo.SeedStep != 0)
				return context.ReportMessage("E_InvalidSerialNumber", this, new object[] { serial });

			byte[] flags = flagData;
			if(flags != null) {
				for(int i = 1; i < flags.Length; i += 4) {
					if(flags[i] != 0 || flags[i + 1] != 0 || flags[i + 2] != 0 || flags[i + 3] != 0) {
						// For example a fourth byte of 0x1A gives 0x1A >> 3 = 3, so the group
						// applies to the limit at index 3.
						Limit limit = Limits.FindByIndex(flags[i + 3] >> 3);
						if(!(limit is IExtendableLimit))
							return context.ReportMessage("E_CouldNotInitializeFromSerialNumber", this, new object[0]);
						if(!((IExtendableLimit)limit).ApplySerial(context, serial, i))
							return context.ReportMessage("E_CouldNotInitializeFromSerialNumber", this, new object[0]);
					}
				}
			}

			// A valid serial that differs from the stored one flags the change, even though this
			// method does not store it.
			if(serial != serialNumberInfo.Number) serialChanged = true;

			return ValidationResult.Valid;
		}

		/// <summary>
		/// Skipped when RequireAdmin is None, and for web applications unless it is Always. Records
		/// whether the process identity is an administrator. When GetCheckCache returns null: a web
		/// request that demands credentials may impersonate an administrator HTTP user or end the
		/// response with 401 or 403; a local, non-service request marks the context so this branch
		/// runs once per context. Returns null when the impersonation state is not valid; otherwise
		/// ensures the shared folder exists and is secured.
		/// </summary>
		private ImpersonationState CheckAdministrator(LicenseValidator context) {
			ImpersonationState state = new ImpersonationState();
			if(requireAdmin != AdminRequirement.None) {
				if(requireAdmin == AdminRequirement.Always || !LicenseConverter.IsWebApplication) {
					adminChecked = true;
					WindowsIdentity identity = WindowsIdentity.GetCurrent();
					WindowsPrincipal principal = new WindowsPrincipal(identity);
					isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
					if(GetCheckCache(true) == null) {
						if(context.IsWebRequest || context.IsWebService) {
							if(demandAuthenticationForWeb) {
								System.Web.HttpContext httpContext = context.GetHttpContext();
								if(httpContext != null) {
									bool identical = false;
									if(httpContext.User != null) {
										WindowsIdentity winIdentity = null;
										try {
											winIdentity = WindowsIdentity.GetCurrent();
											// Notes whether the HTTP user has the same name as the
											// process identity; only then does the 403 branch
											// below apply.
											identical = string.Compare(httpContext.User.Identity.Name, winIdentity.Name) == 0;
										} finally {
											if(winIdentity != null) winIdentity.Dispose();
										}
									}
									if(httpContext.User != null && httpContext.User is WindowsPrincipal) {
										principal = httpContext.User as WindowsPrincipal;
										if(principal.IsInRole(WindowsBuiltInRole.Administrator)) {
											identity = principal.Identity as WindowsIdentity;
											if(identity != null) state.ImpersonationContext = identity.Impersonate();
											isAdmin = true;
										}
									}
									if(state.ImpersonationContext == null) {
										// No administrator to impersonate: the request is answered
										// with 401 and the E_AdminRequiredFirstRun message.
										httpContext.Response.Status = "401 " + LicenseMessages.GetString("E_AdminRequiredFirstRun", new object[0]);
										httpContext.Response.End();
									} else if(!isAdmin && disallowImpersonationForWeb) {
										if(identical) {
											context.ReportError("E_WebImpersonationNotAllowed", this, null, ErrorSeverity.High, new object[0]);
											httpContext.Response.Status = "403 " + LicenseMessages.GetString("E_WebImpersonationNotAllowed", new object[0]);
											httpContext.Response.End();
										}
									}
								}
							}
						} else if(!context.IsServiceRequest && !context.Marked) {
							context.Marked = true;
							if(!state.IsValid)
								context.AllowUsage = true;
							isAdmin = true;
						}

						if(!state.IsValid) return null;
						GetCheckCache(true);
						if(!Directory.Exists(ServerSettings.SharedFolder))
							Directory.CreateDirectory(ServerSettings.SharedFolder);
						LicenseConverter.SecureFolder(ServerSettings.SharedFolder);
					}
				}
			}
			return state;
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool TrySetSerialNumber(LicenseValidator context, string serial) {
			EnsureDecrypted();
			if(!unlockBySerial)
				return false;
			if(serial == null || serial.Trim().Length == 0)
				return false;
			if(serial == serialNumberInfo.Number) {
				int seed;
				byte[] flags;
				return context.TryReadCode(serial, serialNumberInfo, out seed, out flags);
			} else if(ValidateSerial(context, serial) == ValidationResult.Valid) {
				serialNumberInfo.Number = serial;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Clears the serial if serial unlocking is on, resets every activation limit, then repeats
		/// this on the license with the same id in the file at OriginalLocation when that file
		/// exists, and finally saves to the current location if asked.
		/// </summary>
		public void Deactivate(bool save) {
			if(UnlockBySerial)
				SerialNumber = null;
			Limit[] activations = Limits.FindAllByType(typeof(ActivationLimit), true);
			if(activations != null) {
				foreach(Limit limit in activations) {
					ActivationLimit activation = (ActivationLimit)limit;
					activation.Reset();
				}
			}
			if(LicenseFile.OriginalLocation != null && File.Exists(LicenseFile.OriginalLocation)) {
				LicenseFile original = new LicenseFile(LicenseFile.OriginalLocation, false);
				SecureLicense license = original.Licenses.GetById(licenseId);
				if(license != null)
					license.Deactivate(save);
			}
			if(save)
				LicenseFile.SaveInternal(LicenseFile.Location, true, 0, true);
		}

		/// <summary>
		/// Reads the License element's attributes, then its children until an end tag, the next
		/// License start, or a properties element that is read directly. Data holds ciphertext that
		/// is decrypted only when a key is passed; Class, MetaValues, EditorState and
		/// RegistrationInfo sit outside Data. Any failure is rethrown as E_InvalidLicenseFile,
		/// wrapping the cause unless it already has that id.
		/// </summary>
		internal void ReadXml(XmlReader reader, byte[] key) {
			ArgumentGuard.NotNull(reader, "reader");
			EnsureWritable();
			try {
				reader.MoveToContent();
				string attribute = reader.GetAttribute("version");
				if(attribute == null) throw new SecureLicenseException("E_InvalidVersion");
				version = new System.Version(attribute);
				// Only a lower bound is enforced here, unlike the Version setter.
				if(version < MinVersion) throw new SecureLicenseException("E_InvalidVersion");
				signature = reader.GetAttribute("signature");
				keyName = reader.GetAttribute("keyName");
				// A missing licenseId attribute leaves the id null; WriteXml then generates a new
				// one.
				licenseId = reader.GetAttribute("licenseId");
				reader.Read();
				reader.MoveToContent();
				while(!reader.EOF) {
					reader.MoveToContent();
					if(reader.IsStartElement()) {
						switch(reader.Name) {
							case "Data":
								encryptedData = reader.ReadElementString();
								isEncrypted = true;
								if(key != null) {
									XmlReader xml = DecryptData(key);
									if(xml != null) {
										isEncrypted = false;
										if(!ReadProperties(xml))
											throw new SecureLicenseException("E_InvalidLicenseFile", null, ErrorSeverity.Normal, new object[0]);
									}
									// An encrypted Data element read without a key leaves
									// isEncrypted true, so EnsureDecrypted must later supply one.
									xml.Close();
								} else
									reader.Read();
								break;
							case "Class":
								attribute = reader.GetAttribute("name");
								if(attribute != null && attribute.Length > 0)
									classes.AddInternal(attribute);
								reader.Skip();
								break;
							case "MetaValues":
								metaValues.ReadXml(reader);
								break;
							case "EditorState":
								editorState.ReadXml(reader);
								break;
							case "RegistrationInfo":
								registrationInfo.ReadXml(reader);
								break;
							// A sibling License start tag means this license is complete; the
							// reader is left on it for the caller.
							case "License":
								isDirty = false;
								return;
							default:
								// Any other element means the properties are stored unencrypted
								// and start right here.
								isEncrypted = false;
								isDirty = false;
								if(!ReadProperties(reader))
									throw new SecureLicenseException("E_InvalidLicenseFile", null, ErrorSeverity.Normal, new object[0]);
								return;
						}
					} else {
						reader.Read();
						break;
					}
				}
				isDirty = false;
			} catch(Exception ex) {
				SecureLicenseException licenseException = ex as SecureLicenseException;
				if(licenseException != null && licenseException.ErrorId == "E_InvalidLicenseFile")
					throw;
				throw new SecureLicenseException("E_InvalidLicenseFile", ex, ErrorSeverity.Normal, new object[0]);
			}
		}

		/// <summary>
		/// The decoded bytes are passed to CodecUtil.Scramble before use, the same call WriteXml
		/// makes after assembling them, so the round trip relies on it reversing itself. Layout:
		/// one marker byte, a 16-byte IV at offset 1, then ciphertext from offset 17. For 65 bytes,
		/// the IV is bytes 1 to 16 and 48 bytes of ciphertext are decrypted. Plaintext longer than
		/// the header must open with RootHeader, otherwise null is returned. The returned reader is
		/// positioned just inside the Root element.
		/// </summary>
		private XmlReader DecryptData(byte[] key) {
			if(key != null) {
				byte[] data = Convert.FromBase64String(encryptedData);

				CodecUtil.Scramble(data);
				byte[] iv = new byte[16];
				Buffer.BlockCopy(data, 1, iv, 0, 16);
				using(Rijndael m = new RijndaelManaged()) {
					m.IV = iv;
					m.Key = key;
					data = m.CreateDecryptor().TransformFinalBlock(data, 17, data.Length - 16 - 1);
				}
				if(data.Length > RootHeader.Length) {
					for(int i = 0; i < RootHeader.Length; i++) {
						if(data[i] != RootHeader[i])
							return null;
					}
				}
				var xml = new XmlTextReader(new MemoryStream(data, 0, data.Length, false, false));
				xml.MoveToContent();
				xml.Read();
				return xml;
			}
			return null;
		}

		/// <summary>
		/// Resets most properties to their defaults before reading, so an attribute or element
		/// missing from the input reverts to its default rather than keeping an old value. Stops at
		/// the first end tag at or above the starting depth. Returns false when the serial info or
		/// a limit cannot be read.
		/// </summary>
		private bool ReadProperties(XmlReader reader) {
			values.Reset();
			serialNumberInfo.Reset();
			limits.Clear();
			eulaAddress = null;
			licenseType = null;
			comments = null;
			requireAdmin = AdminRequirement.FirstRun;
			demandAuthenticationForWeb = true;
			failOnNoSecureStorage = SecureStorageRequirement.Required;
			isTemplate = false;
			unlockBySerial = false;
			reader.MoveToContent();
			int depth = reader.Depth;
			while(!reader.EOF) {
				reader.MoveToContent();
				if(reader.IsStartElement()) {
					switch(reader.Name) {
						case "Properties":
							eulaAddress = LicenseConverter.ReadUrl(reader.GetAttribute("eulaAddress"));
							licenseType = reader.GetAttribute("type");
							string attribute = reader.GetAttribute("requireAdmin");
							if(attribute != null)
								requireAdmin = (AdminRequirement)LicenseConverter.ParseInt(attribute);
							// Flags whose default is true are written only as "false" and read as
							// "not false"; flags whose default is false are read as "== true",
							// mirroring what WriteXml omits.
							demandAuthenticationForWeb = reader.GetAttribute("demandCredentials") != "false";
							disallowImpersonationForWeb = reader.GetAttribute("disallowImpersonation") != "false";
							attribute = reader.GetAttribute("secureStorageRequirement");
							if(attribute != null)
								failOnNoSecureStorage = (SecureStorageRequirement)LicenseConverter.ParseInt(attribute);
							unlockBySerial = reader.GetAttribute("canUnlock") == "true";
							isTemplate = reader.GetAttribute("isTemplate") == "true";
							hardFailureIfFormShown = reader.GetAttribute("hardFailureIfFormShown") != "false";
							reader.Skip();
							break;
						case "SerialNumber":
							if(!serialNumberInfo.ReadXml(reader))
								return false;
							break;
						case "Limit":
							Limit limit = Limit.ReadLimit(reader, this);
							if(limit == null) return false;
							limits.AddInternal(limit);
							break;
						case "Comments":
							comments = reader.ReadElementString();
							break;
						case "Values":
							values.ReadXml(reader);
							break;
						case "EditorState":
							editorState.ReadXml(reader);
							break;
						case "MetaValues":
							metaValues.ReadXml(reader);
							break;
						case "RegistrationInfo":
							registrationInfo.ReadXml(reader);
							break;
						case "Resources":
							resources.ReadXml(reader);
							break;
						case "Class":
							string value = reader.GetAttribute("name");
							if(value != null && value.Length > 0)
								classes.AddInternal(value);
							reader.Skip();
							break;
						default:
							// Unknown elements are entered rather than skipped, so elements nested
							// inside them are still matched by name.
							reader.Read();
							break;
					}
				} else {
					reader.Read();
					if(reader.Depth <= depth) break;
				}
			}

			isDirty = false;
			return true;
		}

		public bool TryDecrypt(byte[] key) {
			return TryDecrypt(key, false);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool TryDecrypt(byte[] key, bool throwOnError) {
			if(key == null)
				return !isEncrypted;
			if(isEncrypted) {
				try {
					if(encryptedData == null) return false;
					XmlReader reader = DecryptData(key);
					if(reader != null) {
						isDecrypting = true;
						try {
							if(ReadProperties(reader)) {
								isEncrypted = false;
								return true;
							}
						} finally {
							isDecrypting = false;
						}
						return false;
					}
					return false;
				} catch(CryptographicException) {
					if(throwOnError) throw;
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Context 0 is a full save: it adds keyName, signature and the metadata dictionaries and,
		/// given a key, encrypts the properties into Data. Other contexts first try to decrypt and
		/// then write the properties inline without those attributes. With no key, existing
		/// ciphertext is written back as is. Returns false if any limit refuses to write.
		/// </summary>
		public bool WriteXml(XmlWriter writer, SigningContext context, byte[] key) {
			ArgumentGuard.NotNull(writer, "writer");
			if(context != 0 && isEncrypted && key != null)
				TryDecrypt(key);
			writer.WriteStartElement("License");
			writer.WriteAttributeString("version", version.ToString());
			if(context == 0 && keyName != null && keyName.Length > 0)
				writer.WriteAttributeString("keyName", keyName);
			if(licenseId == null)
				licenseId = Guid.NewGuid().ToString("N");
			writer.WriteAttributeString("licenseId", licenseId);
			if(context == 0 && signature != null)
				writer.WriteAttributeString("signature", signature);
			if(!isEncrypted) {
				StringWriter tagWriter = null;
				XmlWriter dataWriter;
				// With a key, a full save writes the properties into a separate indented Root
				// document in memory, which becomes the plaintext that is encrypted.
				if(context == 0 && key != null) {
					tagWriter = new StringWriter();
					XmlTextWriter xmlWriter = new XmlTextWriter(tagWriter);
					xmlWriter.Formatting = Formatting.Indented;
					xmlWriter.Indentation = 1;
					xmlWriter.IndentChar = '\t';
					dataWriter = xmlWriter;
					dataWriter.WriteStartElement("Root");
				} else
					dataWriter = writer;
				if(encryptedData != null && key == null) {
					writer.WriteStartElement("Data");
					writer.WriteString(encryptedData);
					writer.WriteEndElement();
				} else {
					dataWriter.WriteStartElement("Properties");
					if(isTemplate)
						dataWriter.WriteAttributeString("isTemplate", "true");
					if(unlockBySerial)
						dataWriter.WriteAttributeString("canUnlock", "true");
					if(licenseType != null && licenseType.Length > 0)
						dataWriter.WriteAttributeString("type", licenseType);
					if(!hardFailureIfFormShown)
						dataWriter.WriteAttributeString("hardFailureIfFormShown", "false");
					if(eulaAddress != null)
						dataWriter.WriteAttributeString("eulaAddress", LicenseConverter.WriteUrl(eulaAddress));
					if(requireAdmin != AdminRequirement.FirstRun)
						dataWriter.WriteAttributeString("requireAdmin", ((int)requireAdmin).ToString());
					if(!demandAuthenticationForWeb)
						dataWriter.WriteAttributeString("demandCredentials", "false");
					if(!disallowImpersonationForWeb)
						dataWriter.WriteAttributeString("disallowImpersonation", "false");
					if(failOnNoSecureStorage != SecureStorageRequirement.Required)
						dataWriter.WriteAttributeString("secureStorageRequirement", ((int)failOnNoSecureStorage).ToString());
					dataWriter.WriteEndElement();

					serialNumberInfo.WriteXml(dataWriter, context);

					foreach(Limit limit in limits) if(!limit.WriteXml(dataWriter, context)) return false;

					values.WriteXml(dataWriter, "Values");
					if(comments != null && comments.Length > 0) {
						dataWriter.WriteStartElement("Comments");
						dataWriter.WriteCData(comments);
						dataWriter.WriteEndElement();
					}
					resources.WriteXml(dataWriter, context);

					if(tagWriter != null) {
						dataWriter.WriteEndElement();

						if(isDirty && key == null)
							throw new SecureLicenseException("E_CannotSaveEncryptedWithoutKey");

						string plainText = tagWriter.ToString();

						// Encrypts again only when dirty or no ciphertext is cached, so an
						// unchanged license writes identical Data text.
						if(isDirty || encryptedData == null) {
							if(key != null) {
								byte[] data = Encoding.UTF8.GetBytes(plainText);
								using(Rijndael alg = new RijndaelManaged()) {
									alg.Key = key;
									// A fresh IV on each encryption. The stored bytes are a 0xFF
									// marker, the 16-byte IV and the ciphertext, then scrambled,
									// matching the offsets DecryptData reads.
									alg.GenerateIV();
									MemoryStream ms = new MemoryStream();
									try {
										data = alg.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
										byte[] iv = alg.IV;
										alg.Clear();
										ms.WriteByte(0xFF);
										ms.Write(iv, 0, iv.Length);
										ms.Write(data, 0, data.Length);
										data = ms.ToArray();
										CodecUtil.Scramble(data);
									} finally { if(ms != null) ms.Dispose(); }
								}
								string base64 = Convert.ToBase64String(data);
								StringBuilder format = new StringBuilder(base64.Length);
								// Wraps the Base64 in 80-character lines, each preceded by CRLF
								// and three tabs: a 200-character string gives lines of 80, 80 and
								// 40, then CRLF and two tabs. Convert.FromBase64String ignores
								// this whitespace when reading it back.
								for(int i = 0; i < base64.Length; i += 80) {
									format.Append("\r\n\t\t\t");
									format.Append(base64, i, Math.Min(base64.Length - i, 80));
								}
								format.Append("\r\n\t\t");
								encryptedData = format.ToString();

								isDirty = false;
							}
						}

						writer.WriteStartElement("Data");
						writer.WriteString(encryptedData);
						writer.WriteEndElement();
					}
				}
			} else {
				writer.WriteStartElement("Data");
				writer.WriteString(encryptedData);
				writer.WriteEndElement();
			}
			// Classes are always written outside Data, which is why ReadXml can read them without
			// a key.
			foreach(string className in classes) {
				writer.WriteStartElement("Class");
				writer.WriteAttributeString("name", className);
				writer.WriteEndElement();
			}
			if(context == 0) {
				metaValues.WriteXml(writer, "MetaValues");
				registrationInfo.WriteXml(writer, "RegistrationInfo");
				editorState.WriteXml(writer, "EditorState");
			}
			writer.WriteEndElement(); //License

			// Anything still dirty loses its cached ciphertext; in the Sign context the dirty flag
			// is kept for the following save.
			if(isDirty) encryptedData = null;
			if(context != SigningContext.Sign) isDirty = false;
			return true;
		}

		public void LoadFromString(string xml) {
			// Parses the text as an element fragment and reads it without a key, so an encrypted
			// license stays encrypted until TryDecrypt or EnsureDecrypted.
			XmlTextReader reader = new XmlTextReader(xml, XmlNodeType.Element, null);
			ReadXml(reader, null);
			reader.Close();
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public string ToEncryptedXmlString(byte[] key) {
			StringWriter ws = new StringWriter();
			XmlTextWriter w = new XmlTextWriter(ws);
			w.Formatting = Formatting.Indented;
			w.IndentChar = '\t';
			w.Indentation = 1;
			// Context 0 means a full save including signature, key name and metadata.
			WriteXml(w, 0, key);
			w.Close();
			return ws.ToString();
		}

		public string ToXmlString() {
			return ToEncryptedXmlString(null);
		}

		public override string ToString() {
			// Uses the license type when it has non-blank text, else the id; an encrypted license
			// returns before SerialNumber, whose getter would try to decrypt.
			string text = licenseType == null || licenseType.Trim().Length == 0 ? licenseId : licenseType;
			if(isEncrypted)
				return string.Format("{0} (Still Encrypted)", text);
			string serial = SerialNumber == null ? SerialNumberInfo.DefaultNumber : SerialNumber;
			if(serial == null)
				return text;
			return string.Format("{0} ({1})", text, serial);
		}

		/// <summary>
		/// Records the time in readOnlyTicks, which Validate requires to be non-zero, and locks
		/// classes, values, resources, serial info, the license file and each limit. MetaValues,
		/// RegistrationInfo and EditorState are not locked here, and Signature has no check at all.
		/// </summary>
		void IChange.MakeReadOnly() {
			isReadOnly = true;
			readOnlyTicks = DateTime.Now.Ticks;
			classes.MakeReadOnly();
			((IChange)values).MakeReadOnly();
			resources.MakeReadOnly();
			((IChange)serialNumberInfo).MakeReadOnly();
			if(licenseFile != null) licenseFile.MakeReadOnly();
			limits.MakeReadOnly();
			foreach(Limit limit in limits) limit.MakeReadOnly();
		}

		/// <summary>
		/// Every guarded setter calls this before comparing values, so assigning an unchanged value
		/// still marks the license dirty. While decrypting all checks are bypassed.
		/// </summary>
		internal void CheckWritable(bool allowEncrypted) {
			if(isDecrypting) return;
			if(isReadOnly)
				throw new SecureLicenseException("E_LicenseReadOnly");
			if(isEncrypted && !allowEncrypted && !isDecrypting)
				throw new SecureLicenseException("E_LicenseStillEncrypted");
			isDirty = true;
		}

		internal void EnsureWritable() {
			CheckWritable(false);
		}

		/// <summary>
		/// Asks the global key resolver to decrypt, ignoring any error it throws; if the license is
		/// still encrypted afterwards, E_LicenseStillEncrypted is thrown.
		/// </summary>
		private void EnsureDecrypted() {
			if(isEncrypted) {
				try {
					if(LicenseLocks.KeyResolver != null)
						LicenseLocks.KeyResolver.TryDecrypt(this);
				} catch(Exception) {
				}
				if(isEncrypted)
					throw new SecureLicenseException("E_LicenseStillEncrypted");
			}
		}

		public void StartBackgroundCheck() {
			// Starts a thread only if a background check was requested and none is running; the
			// thread's body just clears the field again under the global lock.
			if(hasBackgroundCheck && backgroundThread == null) {
				backgroundThread = new System.Threading.Thread(new System.Threading.ThreadStart(ClearBackgroundThread));
				backgroundThread.Start();
			}
		}

		private void ClearBackgroundThread() {
			lock(LicenseLocks.SyncRoot) {
				backgroundThread = null;
			}
		}

		internal void ValidateLicenseFile(LicenseValidator context, bool force) {
			// Publishes the license file when this license is dirty or when forced.
			if(isDirty || force)
				licenseFile.PublishToServer(context, true);
		}

		/// <summary>
		/// Returns null and clears the signature when ArgumentGuard rejects the environment. The
		/// per-instance cache is taken from checkCaches only on a lookup without refresh that finds
		/// an entry; a miss or refresh stores a new placeholder there and returns the field, still
		/// null. So the first GetCheckCache(true) on an instance returns null.
		/// </summary>
		private Hashtable GetCheckCache(bool refresh) {
			if(!ArgumentGuard.IsEnvironmentValid()) {
				signature = null;
				return null;
			}
			if(checkCache == null) {
				string key = licenseId;
				object cached = checkCaches[key];
				if(cached == null || refresh)
					checkCaches[key] = new object();
				else
					checkCache = cached as Hashtable;
			}
			return checkCache;
		}

		private string ReplaceNulls(string value) {
			// Replaces each NUL character with an underscore.
			return value.Replace('\0', '_');
		}

		/// <summary>
		/// Probes the store with a directory listing so an unusable store gives null here instead
		/// of an exception later.
		/// </summary>
		private System.IO.IsolatedStorage.IsolatedStorageFile GetIsolatedStore(bool user) {
			System.IO.IsolatedStorage.IsolatedStorageFile store = null;
			try {
				if(user)
					store = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForAssembly();
				else
					store = System.IO.IsolatedStorage.IsolatedStorageFile.GetMachineStoreForAssembly();
				store.GetDirectoryNames("*.test");
				return store;
			} catch {
				return null;
			}
		}

		private string GetRegistryPath() {
			// The id is appended to a prefix produced by CodecUtil.Decode.
			return CodecUtil.Decode("FBSGJNER\\KURB VAP\\Yvprafrf\\") + LicenseId;
		}

		internal void ResetCache() {
			// Clears the assembly cache held by ArgumentGuard and this license's shared session
			// data.
			ArgumentGuard.ResetAssemblyCache(typeof(SecureLicense).Assembly);
			SessionData.Clear();
		}

		/// <summary>
		/// The named overloads look a limit up by name; the unnamed ones take the first limit of
		/// the type. Each returns null when no limit is found or it has the wrong type.
		/// </summary>
		public TimeLimitMonitor GetTimeLeft(string limitName) {
			TimeLimit limit = Limits.FindByName(limitName) as TimeLimit;
			if(limit == null) return null;
			return limit.GetMonitor();
		}

		public TimeLimitMonitor GetTimeLeft() {
			TimeLimit limit = Limits.FindByType(typeof(TimeLimit), true) as TimeLimit;
			if(limit == null) return null;
			return limit.GetMonitor();
		}

		public UseLeft GetUseLeft(string limitName) {
			UseLimit limit = Limits.FindByName(limitName) as UseLimit;
			if(limit == null) return null;
			return limit.GetMonitor();
		}

		public UseLeft GetUseLeft() {
			UseLimit limit = Limits.FindByType(typeof(UseLimit), true) as UseLimit;
			if(limit == null) return null;
			return limit.GetMonitor();
		}

		/// <summary>
		/// On Add the new child's changes are forwarded through a single lazily created
		/// OnChildChanged handler; on Remove that handler is detached; other actions are ignored.
		/// The changed item is expected to implement IChange.
		/// </summary>
		public void HookCollectionChanged(NodeEventArgs e) {
			var component = e.dwv as IChange;
			if(e.dww == CollectionChangeAction.Add) {
				if(childChangedHandler == null)
					childChangedHandler = new ChangeHandler(OnChildChanged);
				component.Changed += childChangedHandler;
			} else if(e.dww == CollectionChangeAction.Remove)
				component.Changed -= childChangedHandler;
		}

		/// <summary>
		/// True only if every requested bit is set in the first flag byte. For example, flags 0x05
		/// against byte 0x07 is true, against 0x04 false. Without a serial number or decoded flags
		/// the answer is false.
		/// </summary>
		public bool HasFeature(FeatureFlags flags) {
			EnsureDecrypted();
			if(serialNumberInfo.Number == null || flagData == null)
				return false;
			return (flagData[0] & (int)flags) == (int)flags;
		}

		public bool HasFeatureByName(string name) {
			EnsureDecrypted();
			int flagIndex = serialNumberInfo.FeatureNames.IndexOf(name);
			if(flagIndex == -1) return false;
			// A feature name's position in FeatureNames picks the bit: index 2 tests 1 << 2 = 4;
			// an unknown name gives false.
			return HasFeature((FeatureFlags)(1 << flagIndex));
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		static public Stream OpenStream(ref string path) {
			return LicenseConverter.OpenStream(ref path, null);
		}

		public bool ContainsComponent(string name) {
			// An empty class list or a "*" entry licenses every component.
			return classes.Count == 0 || classes.Contains("*") || classes.Contains(name);
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
			// Written without a key, so encrypted content travels as its cached ciphertext and
			// unencrypted properties in plain text.
			info.AddValue("SecureLicense", ToXmlString());
		}

		/// <summary>
		/// Rebuilds the collections and reloads from the stored XML; unlike the public constructor,
		/// no exit handlers are attached.
		/// </summary>
		private SecureLicense(SerializationInfo info, StreamingContext context) {
			InitializeCollections();
			LoadFromString(info.GetValue("SecureLicense", typeof(string)) as string);
		}

		/// <summary>
		/// Holds one license's session table and its last access time, which SessionData compares
		/// against the timeout when pruning.
		/// </summary>
		private sealed class SessionEntry {
			public Hashtable Data = new Hashtable();
			public DateTime LastAccessUtc = DateTime.UtcNow;
		}
	}
}
