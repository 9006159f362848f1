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
using System.Web;
using System.Windows.Forms;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{

	#region class SecureLicense

	/// <summary>
	/// Represents a set of licensing information.
	/// </summary>
	[Serializable()]
	[ComVisible(true)]
	internal sealed class SecureLicense : License, ISerializable, IChange
	{
		#region Constructors

		/// <summary>
		/// Creates a new instance of the <see cref="SecureLicense"/> class using default values.
		/// </summary>
		public SecureLicense()
		{
			InitValues();
			// One handler is shared by domain unload, process exit and application exit so that it
			// can be detached as a unit.
			this.runExpirationThread = new EventHandler(this._onDomainUnloadEvent);
			AppDomain.CurrentDomain.DomainUnload += this.runExpirationThread;
			AppDomain.CurrentDomain.ProcessExit += this.runExpirationThread;
			Application.ApplicationExit += this.runExpirationThread;
		}

		/// <summary>
		/// Every collection forwards its changes to this license. Limits and resources also wire up
		/// their items.
		/// </summary>
		private void InitValues()
		{
			this.limits = new LimitCollection(this, this);
			this.limits.Initialize();
			this.limits.Changed += new CollectionChangeHandler(this._onCollectionChanged);
			this.values = new LicenseValuesDictionary();
			this.values.Changed += new CollectionChangeHandler(this._onValuesChanged);
			this.metaValues = new LicenseValuesDictionary();
			this.metaValues.Changed += new CollectionChangeHandler(this._onMetaValuesChanged);
			this.regInfo = new LicenseValuesDictionary();
			this.regInfo.Changed += new CollectionChangeHandler(this._onRegInfoChanged);
			this.classes = new StringCollection();
			this.classes.Changed += new CollectionChangeHandler(this._onClassesChanged);
			this.resources = new LicenseResourceCollection();
			this.resources.Changed += new CollectionChangeHandler(this._onResourcesChanged);
			this.serInfo = new SerialNumberInfo(this);
			((IChange)this.serInfo).Changed += new ChangeEventHandler(this._onSerInfoChanged);
		}

		private void _onSerInfoChanged(object sender, ChangeEventArgs e)
		{
			e.PropertyNameStack.Push(sender);
			this.OnChanged(e);
		}

		private void _onRegInfoChanged(object sender, CollectionChange e)
		{
			this.OnCollectionChanged(sender, "RegistrationInfo", e.Value, e.Action);
		}

		private void _onCollectionChanged(object sender, CollectionChange e)
		{
			// Changes to Limits and Resources are refused on a read-only or still-encrypted
			// license. Added items are subscribed so their own changes bubble up.
			this.EnsureWritable();
			this.OnCollectionChanged(sender, "Limits", e.Value, e.Action);
			this.SubscribeChildChanges(e);
		}

		private void _onLimitChanged(object sender, ChangeEventArgs e)
		{
			e.PropertyNameStack.Push(sender);
			this.OnChanged(e);
		}

		private void _onMetaValuesChanged(object sender, CollectionChange e)
		{
			this.OnCollectionChanged(sender, "MetaValues", e.Value, e.Action);
		}

		private void _onValuesChanged(object sender, CollectionChange e)
		{
			this.OnCollectionChanged(sender, "Values", e.Value, e.Action);
		}

		private void _onClassesChanged(object sender, CollectionChange e)
		{
			this.OnCollectionChanged(sender, "Classes", e.Value, e.Action);
		}

		private void _onResourcesChanged(object sender, CollectionChange e)
		{
			this.EnsureWritable();
			this.OnCollectionChanged(sender, "Resources", e.Value, e.Action);
			this.SubscribeChildChanges(e);
		}

		#endregion//Constructors

		#region Change Notification

		event ChangeEventHandler IChange.Changed
		{
			add
			{
				lock (this)
				{
					this._EventChanged += value;
				}
			}
			remove
			{
				lock (this)
				{
					this._EventChanged -= value;
				}
			}
		}

		private void OnCollectionChanged(object sender, string propertyName, object value, CollectionChangeAction action)
		{
			// Args are built only when a listener is attached. With no listener, OnChanged is not
			// reached from here and the dirty flag is not touched.
			if (this._EventChanged != null)
			{
				ChangeEventArgs args = new ChangeEventArgs(propertyName, this, value, action);
				// Each level pushes its sender, so PropertyNameStack holds the chain of objects
				// from the changed item up to this license.
				args.PropertyNameStack.Push(sender);
				this.OnChanged(args);
			}
		}

		private void OnPropertyChanged(string propertyName)
		{
			if (this._EventChanged != null)
			{
				ChangeEventArgs args = new ChangeEventArgs(propertyName, this);
				this.OnChanged(args);
			}
		}

		private void OnChanged(ChangeEventArgs e)
		{
			// Set while TryDecryptWith repopulates the license from decrypted content. Reading the
			// content then neither marks it dirty nor raises events.
			if (this.inCheck)
				return;
			// While Validate runs or items are pending, every change marks the license dirty and
			// drops the cached encrypted data.
			if (this.checkerActive || (this.pendingItems != null && this.pendingItems.Count > 0))
			{
				this.isDirty = true;
				this.encryptedData = null;
			}
			else
			{
				// These properties are stored outside the encrypted Data element, so changing them
				// does not force re-encryption. That matters because re-encryption needs the key.
				// Signing, for example, sets Signature and IsNew only.
				switch (e.PropertyName)
				{
					case "EditorState":
					case "MetaValues":
					case "RegistrationInfo":
					case "Signature":
					case "IsNew":
					case "KeyName":
						break;
					default:
						this.isDirty = true;
						this.encryptedData = null;
						break;
				}
			}
			if (this._EventChanged != null)
				this._EventChanged(this, e);
		}

		/// <summary>
		/// Discards the cached encrypted data so that it is rebuilt on the next save.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ClearEncryptedData()
		{
			this.encryptedData = null;
		}

		#endregion//Change Notification

		#region IDisposable Members

		/// <summary>
		/// Releases the resources used by the <see cref="License"/> object.
		/// </summary>
		public override void Dispose()
		{
			// Disposal runs only if the limits write lock is obtained. On the compact framework it
			// retries until the lock is obtained.
			bool gotLock;
			lock (SyncRoot.Lock)
			{
				gotLock = this.limits.WriteLock();
				if (!gotLock && SyncRoot.IsCompactFramework)
				{
					while (!gotLock)
						gotLock = this.limits.WriteLock();
				}
				if (gotLock)
				{
					this.isReadOnly = false;
					this.signature = null;
					foreach (Limit limit in this.limits)
						limit.Dispose();
					this.limits.Clear();
					GC.SuppressFinalize(this);
				}
			}
			// The shutdown handlers stay attached for strong-named instances.
			if (!this.isStrongNamed)
			{
				AppDomain.CurrentDomain.DomainUnload -= this.runExpirationThread;
				AppDomain.CurrentDomain.ProcessExit -= this.runExpirationThread;
				Application.ApplicationExit -= this.runExpirationThread;
			}
		}

		private void _onDomainUnloadEvent(object sender, EventArgs e)
		{
			// Detaching first means that whichever of the three shutdown events fires first, the
			// handler runs once.
			AppDomain.CurrentDomain.DomainUnload -= this.runExpirationThread;
			AppDomain.CurrentDomain.ProcessExit -= this.runExpirationThread;
			Application.ApplicationExit -= this.runExpirationThread;
			lock (SyncRoot.Lock)
			{
				if (this.expirationThread != null
					&& this.expirationThread.ThreadState == ThreadState.WaitSleepJoin)
				{
					this.expirationThread.Abort();
				}
			}
		}

		#endregion//IDisposable Members

		#region Public Properties

		/// <summary>
		/// Gets or sets the internal name of the key used to sign this instance.
		/// </summary>
		public string KeyName
		{
			get { return this.keyName; }
			set
			{
				this.CheckWritable(true);
				if (this.keyName != value)
				{
					this.keyName = value;
					this.OnPropertyChanged("KeyName");
				}
			}
		}

		/// <summary>
		/// Gets or sets the cryptographic signature for this instance.
		/// </summary>
		public string Signature
		{
			get { return this.signature; }
			set
			{
				// Not guarded by writable checks, so a read-only license can still be signed.
				// Setting a non-null signature also raises IsNew.
				if (this.signature != value)
				{
					this.signature = value;
					this.OnPropertyChanged("Signature");
					if (this.signature != null)
						this.OnPropertyChanged("IsNew");
				}
			}
		}

		/// <summary>
		/// Gets or sets the format version for the cryptographic signature for this instance.
		/// </summary>
		public Version Version
		{
			get { return this.version; }
			set
			{
				this.EnsureWritable();
				// With MinVersion equal to CurrentVersion, only that one version is accepted.
				if (value < MinVersion || value > CurrentVersion)
					throw new SecureLicenseException("E_InvalidVersion", new object[] { CurrentVersion });
				if (this.version != value)
				{
					this.version = value;
					this.OnPropertyChanged("Version");
				}
			}
		}

		/// <summary>
		/// Gets or sets a comment string for the license.
		/// </summary>
		public string Comments
		{
			get { return this.comment; }
			set
			{
				this.EnsureWritable();
				if (this.comment != value)
				{
					this.comment = value;
					this.OnPropertyChanged("Comments");
				}
			}
		}

		/// <summary>
		/// Gets the <see cref="LicenseFile"/> that this license was loaded from.
		/// </summary>
		public LicenseFile File
		{
			get { return this.licenseFile; }
		}

		/// <summary>
		/// Gets or sets the name of the user for the license.
		/// </summary>
		public string Name
		{
			get { return this.RegistrationInfo["Name"]; }
			set { this.RegistrationInfo["Name"] = value; }
		}

		/// <summary>
		/// Gets or sets the organization for the user of the license.
		/// </summary>
		public string Organization
		{
			get { return this.RegistrationInfo["Organization"]; }
			set { this.RegistrationInfo["Organization"] = value; }
		}

		/// <summary>
		/// Gets or sets the unique id for this license.
		/// </summary>
		public string LicenseId
		{
			get { return this.licenseId; }
			set
			{
				this.EnsureWritable();
				if (this.licenseId != value)
				{
					if (value == null)
						throw new ArgumentNullException("LicenseId", global::Resources.GetString("E_PropertyCannotBeNull", "LicenseId"));
					this.licenseId = value;
					this.OnPropertyChanged("LicenseId");
				}
			}
		}

		/// <summary>
		/// When overridden in a derived class, gets the license key granted to this component.
		/// </summary>
		public override string LicenseKey
		{
			// Returns the file's text when loaded from a file. Otherwise it returns this license's
			// XML saved without a key.
			get
			{
				if (this.licenseFile == null)
					return this.ToXmlString();
				return this.licenseFile.GetString();
			}
		}

		/// <summary>
		/// Gets the control limits for this license.
		/// </summary>
		public LimitCollection Limits
		{
			get
			{
				this.CheckEncrypted();
				return this.limits;
			}
		}

		/// <summary>
		/// Gets the class list for the license.
		/// </summary>
		public StringCollection Classes
		{
			get { return this.classes; }
		}

		/// <summary>
		/// Gets a key-value user dictionary where additional user data for this license can be stored.
		/// </summary>
		public LicenseValuesDictionary Values
		{
			get { this.CheckEncrypted(); return this.values; }
		}

		/// <summary>
		/// Gets a key-value dictionary where meta data for this license can be stored.
		/// </summary>
		public LicenseValuesDictionary MetaValues { get { return this.metaValues; } }

		/// <summary>
		/// Gets a key-value dictionary where editor state for this license can be stored.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public LicenseValuesDictionary EditorState { get { return this.editorState; } }

		/// <summary>
		/// Gets a key-value dictionary where registration data for this license can be stored.
		/// </summary>
		public LicenseValuesDictionary RegistrationInfo { get { return this.regInfo; } }

		/// <summary>
		/// Gets the external resources required for this license.
		/// </summary>
		public LicenseResourceCollection Resources
		{
			get
			{
				this.CheckEncrypted();
				return this.resources;
			}
		}

		/// <summary>
		/// Gets or sets the End User License Agreement address for this license.
		/// </summary>
		public string EulaAddress
		{
			get { return this.eulaAddress; }
			set
			{
				this.EnsureWritable();
				if (this.eulaAddress != value)
				{
					CryptoUtils.ValidateEulaAddress(value, true);
					this.eulaAddress = value;
					this.OnPropertyChanged("EulaAddress");
				}
			}
		}

		/// <summary>
		/// Gets or sets a non-localized type string
		/// </summary>
		public string LicenseType
		{
			get
			{
				this.CheckEncrypted();
				return this.type;
			}
			set
			{
				this.EnsureWritable();
				if (this.type != value)
				{
					this.type = value;
					this.OnPropertyChanged("Type");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether administrator permissions are required on first run.
		/// </summary>
		public ValidationStatus RequiredAdmin
		{
			get { return this.requireAdminFirstRun; }
			set
			{
				this.EnsureWritable();
				if (this.requireAdminFirstRun != value)
				{
					this.requireAdminFirstRun = value;
					this.OnPropertyChanged("RequiredAdminOnFirstRun");
				}
				this.requireAdminFirstRun = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether ASP.NET applications will require user credentials.
		/// </summary>
		public bool DemandCredentials
		{
			get { return this.demandAuthenticationWeb; }
			set
			{
				this.EnsureWritable();
				if (this.demandAuthenticationWeb != value)
				{
					this.demandAuthenticationWeb = value;
					this.OnPropertyChanged("DemandAuthenticationForWeb");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether ASP.NET applications will be prevented from impersonating administrator accounts.
		/// </summary>
		public bool DisallowImpersonation
		{
			get { return this.impersonationWeb; }
			set
			{
				this.EnsureWritable();
				if (this.impersonationWeb != value)
				{
					this.impersonationWeb = value;
					this.OnPropertyChanged("DisallowImpersonationForWeb");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether license requires secure storage to be available.
		/// </summary>
		public SecureStorageRequirement SecureStorageRequirement
		{
			get { this.CheckEncrypted(); return this.encryptedDataRequired; }
			set
			{
				this.EnsureWritable();

				if (this.encryptedDataRequired != value)
				{
					this.encryptedDataRequired = value;
					this.OnPropertyChanged("FailOnNoSecureStorage");
				}
			}
		}

		/// <summary>
		/// Gets an object containing information about the license's serial number.
		/// </summary>
		public SerialNumberInfo SerialNumberInfo
		{
			get { this.CheckEncrypted(); return this.serInfo; }
		}

		/// <summary>
		/// Gets or sets the serial number used to instantiate or unlock this license. May be null if the license is not serialized.
		/// </summary>
		public string SerialNumber
		{
			get { this.CheckEncrypted(); return this.serInfo.Serial; }
			set { this.serInfo.Serial = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether this license can be unlocked to a serialized instance by supplying a serial number.
		/// </summary>
		public bool CanUnlock
		{
			get { this.CheckEncrypted(); return this.allowUnlock; }
			set
			{
				this.EnsureWritable();
				if (this.allowUnlock != value)
				{
					this.allowUnlock = value;
					this.OnPropertyChanged("UnlockBySerial");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the control should end execution immediately if a form is displayed.
		/// </summary>
		public bool HardFailureIfFormShown
		{
			get { return this.hardFailureFormShown; }
			set
			{
				this.EnsureWritable();
				if (this.hardFailureFormShown != value)
				{
					this.hardFailureFormShown = value;
					this.OnPropertyChanged("HardFailureIfFormShown");
				}
			}
		}

		/// <summary>
		/// Gets a value that indicates whether this license contains encrypted serial number and limits data.
		/// </summary>
		public bool IsStillEncrypted { get { return this.needsDecryption; } }

		/// <summary>
		/// Gets or sets a value that indicates whether this license instance represents a template license used to generate key files.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool IsTemplate
		{
			get { return this.isTemplate; }
			set
			{
				this.EnsureWritable();
				if (this.isTemplate != value)
				{
					this.isTemplate = value;
					this.OnPropertyChanged("IsTemplate");
				}
			}
		}

		/// <summary>
		/// Gets a hashtable used for storing limit valid status.
		/// </summary>
		public Hashtable SessionCache
		{
			get
			{
				if (this.sessionEntry == null)
				{
					// The cache is static and keyed by licenseId, so instances with the same id
					// share one entry.
					CacheEntry ses = sessions[this.licenseId] as CacheEntry;
					if (ses == null)
					{
						ses = new CacheEntry();
						sessions[this.licenseId] = ses;
						//Remove any expired sessions if there are more than 20 sessions cached
						if (sessions.Count > 20)
						{
							int activeSessTimeout = 60;
							try
							{
								if (Converter.IsWeb && HttpContext.Current.Session.Timeout > activeSessTimeout)
									activeSessTimeout = HttpContext.Current.Session.Timeout;
							}
							catch { }
							ArrayList expKeys = new ArrayList();
							foreach (DictionaryEntry de in sessions)
								if (((CacheEntry)de.Value).LastAccess.AddMinutes(activeSessTimeout) < DateTime.UtcNow)
									expKeys.Add(de.Key);
							foreach (object key in expKeys)
								sessions.Remove(key);
						}
					}
					this.sessionEntry = ses;
				}
				this.sessionEntry.LastAccess = DateTime.UtcNow;
				// Returns null, and clears the signature, when the calling assembly has no limits
				// and is not in a sandbox.
				if (!Environment2.CallingAssemblyHasLimits(typeof(Limit)) && !Environment2.IsInSandbox())
				{
					this.signature = null;
					return null;
				}
				return this.sessionEntry.Items;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the license has been validated from a file.
		/// </summary>
		public bool IsFileBacked { get { return (this.licenseFile != null && this.licenseFile.ValidatedFromFile); } }

		/// <summary>
		/// Gets a value indicating whether this license is read-only.
		/// </summary>
		public bool IsReadOnly { get { return this.isReadOnly; } }

		/// <summary>
		/// Gets a value indicating whether this license has no signature.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool IsUnsigned { get { return (this.signature == null); } }

		/// <summary>
		/// Gets a value indicating whether this license has a trial limit.
		/// </summary>
		public bool HasTrialLimit { get { return !(this.Limits.FindLimit(typeof(TrialLimit), true) == null); } }

		/// <summary>
		/// Gets a value indicating whether this license has an upgrade limit.
		/// </summary>
		public bool HasUpgradeLimit { get { return !(this.Limits.FindLimit(typeof(UpgradeLimit), true) == null); } }

		/// <summary>
		/// Gets a value indicating whether the license was unlocked with a serial number other than its default one.
		/// </summary>
		public bool IsSerialUnverified
		{
			get
			{
				this.CheckEncrypted();
				// A serial counts as unverified only if the license can be unlocked and the serial
				// differs from the default one.
				return (this.CanUnlock && this.SerialNumber != null && this.SerialNumber != this.SerialNumberInfo.DefaultSerial);
			}
		}

		/// <summary>
		/// Gets a value indicating whether the serial number has been changed and not yet verified.
		/// </summary>
		public bool HasPendingSerialChange { get { return (this.IsSerialUnverified && this.serialChanged); } }

		/// <summary>
		/// Gets a value indicating whether this license contains a limit that can be activated and that is activated.
		/// </summary>
		public bool IsActivated
		{
			get
			{
				Limit[] limits = this.Limits.FindLimits(typeof(ActivationLimit), true);
				if (limits == null || limits.Length == 0)
					return false;
				ActivationLimit al;
				foreach (Limit limit in limits)
				{
					al = (ActivationLimit)limit;
					if (al.IsActivated)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this license contains a limit that can be activated.
		/// </summary>
		public bool HasActivationLimit { get { return !(this.Limits[typeof(ActivationLimit)] == null); } }

		/// <summary>
		/// Gets or sets a value indicating whether to allow further validation after the first failure.
		/// </summary>
		public bool IsForced
		{
			// Template licenses always continue after a failure.
			get { return (this.allowContinueOnFailure || this.isTemplate); }
			set { this.allowContinueOnFailure = value; }
		}
		#endregion//Public Properties

		#region Public Methods

		internal ValidationResult Validate(ValidationContext context)
		{
			// Throws if the license is still encrypted. checkerActive makes every change during
			// validation mark the license dirty, and finally always clears it.
			this.CheckEncrypted();
			this.checkerActive = true;
			string oldSerial = null;
			bool oldIsDefaultSerial = this.SerialNumberInfo.IsDefaultSerial;
			bool autoGenDone = false;
			try
			{
				if (this.limits.Seed == null)
					this.limits.Seed = this;
				oldSerial = this.serInfo.Serial;
				//Serial number checking
				if (this.allowUnlock)
				{
					// Looks for a serial when a new one is requested or when the current serial is
					// missing or the default. Settings.Serials are tried first, then the app
					// setting named after the component's assembly, then the one named after
					// AppName.
					if (context.Settings.SerialRequestRequired || (this.serInfo.Serial == null || this.serInfo.IsDefaultSerial))
					{
						string chosenSerial = null;
						string[] serials;
						if ((serials = context.Settings.Serials) != null)
						{
							foreach (string serial in serials)
							{
								// A candidate equal to the current serial is skipped unless that
								// serial is the default one.
								if (serial != null
									&& (this.serInfo.IsDefaultSerial || serial != this.serInfo.Serial)
									&& ValidateSerial(context, serial) == ValidationResult.Valid)
								{
									chosenSerial = serial;
									autoGenDone = true;
									break;
								}
							}
						}
						if (chosenSerial == null)
						{
							serials = StorageUtils.GetAppSetting(context.Component.Assembly.GetName().Name);
							if (serials == null && context.AppSettings.AppName != null)
								serials = StorageUtils.GetAppSetting(context.AppSettings.AppName);
							if (serials != null)
							{
								foreach (string serial in serials)
								{
									if (serial != null
										&& (this.serInfo.IsDefaultSerial || serial != this.serInfo.Serial)
										&& ValidateSerial(context, serial) == ValidationResult.Valid)
									{
										chosenSerial = serial;
										autoGenDone = true;
										break;
									}
								}
							}
						}
						if (chosenSerial == null || chosenSerial.Length == 0)
						{
							// If a candidate was already reported as invalid, that error is kept
							// and only Invalid is returned. No "missing" error replaces it.
							if (context.LastError == null || context.LastError.ErrorCode != "E_InvalidSerialNumber")
								return context.ReportError(context.Settings.SerialRequestRequired ? "E_RequestingNewSerialNumber" : "E_MissingSerialNumber", this, null, ErrorSeverity.Low);
							else
								return ValidationResult.Invalid;
						}
						else
						{
							if (this.serInfo.Serial != chosenSerial)
							{
								this.serInfo.Serial = chosenSerial;
								this.serInfo.IsDefaultSerial = autoGenDone;
								this.serialChanged = true;
							}
						}
					}
					else
					{
						// An explicit, non-default serial is checked again on every validation.
						if (this.serInfo.Serial == null)
						{
							return context.ReportError("E_MissingSerialNumber", this, null, ErrorSeverity.Low);
						}
						else
						{
							ValidationResult result = ValidateSerial(context, this.serInfo.Serial);
							if (result != ValidationResult.Valid)
								return result;
						}
					}
				}
				//'Check component
				if (!IsComponentAllowed(context.Component.FullName))
					return context.WriteError("E_NoComponentInLicense", this, context.Component);
				//'Validate the limits
				ValidationResult r = this.limits.Validate(context);

				// endExpiration is set only by MakeReadOnly, so an unsigned license or one never
				// made read-only always fails. Any serial chosen above is rolled back first.
				if (this.signature == null || this.endExpiration == 0L)
				{
					if (this.serInfo.Serial != oldSerial)
					{
						this.serInfo.Serial = oldSerial;
						this.serInfo.IsDefaultSerial = oldIsDefaultSerial;
					}
					return ValidationResult.Invalid;
				}
				else
				{
					// After a successful activation, other licenses in the same file that match
					// this context are deactivated without saving. This one is marked dirty so it
					// gets persisted.
					if (context.Items["SuccessActivation"] != null && r == ValidationResult.Valid)
					{
						foreach (SecureLicense otherLic in this.File.Licenses)
						{
							if (context.Matches(otherLic)
								&& ReferenceEquals(otherLic, this) == false)
							{
								otherLic.Deactivate(false);
							}
						}
						this.isDirty = true;
					}
					else if (r == ValidationResult.InvalidRemove || r == ValidationResult.Canceled)
					{
						// On removal or cancel, only the serial text is restored. IsDefaultSerial
						// keeps the value set during selection.
						if (this.serInfo.Serial != oldSerial)
						{
							this.serInfo.Serial = oldSerial;
						}
					}
					return r;
				}
			}
			finally
			{
				this.checkerActive = false;
			}
		}

		/// <summary>
		/// DecodeSerial writes the stored seed and compressed data through its out parameters. This
		/// happens even for a serial that is then rejected.
		/// </summary>
		private ValidationResult ValidateSerial(ValidationContext context, string serial)
		{
			if (!context.DecodeSerial(serial, this.serInfo, out this.serInfo._seed, out this.compressedData))
				return context.WriteError("E_InvalidSerialNumber", this, serial);
			//Verification if this is a valid instantiation
			if (this.serInfo._seed < this.serInfo.MinSerial || this.serInfo._seed > this.serInfo.MaxSerial || ((this.serInfo._seed - this.serInfo.MinSerial) % this.serInfo.SerialStep) != 0)
				return context.WriteError("E_InvalidSerialNumber", this, serial);
			//Verification of claimed limits
			byte[] bData = this.compressedData;
			// Byte 0 holds feature flags, which HasFlag reads. Each later group of 4 bytes that is
			// not all zero configures one limit. The limit's index is the group's fourth byte
			// shifted right by 3, so 0x28 selects index 5.
			if (bData != null)
			{
				for (int pos = 1; pos < bData.Length; pos += 4)
				{
					if (bData[pos] != 0 || bData[pos + 1] != 0 || bData[pos + 2] != 0 || bData[pos + 3] != 0)
					{
						Limit limit = this.Limits.GetLimitByIndex(bData[pos + 3] >> 3);
						if (!(limit is IExtendableLimit))
							return context.WriteError("E_CouldNotInitializeFromSerialNumber", this);
						if (!((IExtendableLimit)limit).ConfigureFromSerial(context, serial, pos))
							return context.WriteError("E_CouldNotInitializeFromSerialNumber", this);
					}
				}
			}

			// Marks a serial that differs from the stored one so HasPendingSerialChange can report
			// it.
			if (serial != this.serInfo.Serial)
				this.serialChanged = true;
			return ValidationResult.Valid;
		}

		/// <summary>
		/// Unlocks the license with the given serial number.
		/// </summary>
		/// <param name="context">The validation context.</param>
		/// <param name="serial">The serial number to use.</param>
		/// <returns>True if the serial number was accepted.</returns>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool TryUseSerialNumber(ValidationContext context, string serial)
		{
			// The same serial is only re-decoded into throwaway outputs, so the stored seed and
			// compressed data stay untouched.
			this.CheckEncrypted();
			if (!this.allowUnlock)
				return false;
			if (serial == null || serial.Trim().Length == 0)
				return false;
			if (serial == this.serInfo.Serial)
			{
				int ms;
				byte[] bytes;
				return context.DecodeSerial(serial, this.serInfo, out ms, out bytes);
			}
			if (this.ValidateSerial(context, serial) == ValidationResult.Valid)
			{
				this.serInfo.Serial = serial;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Resets all activations in the license and optionally saves the license.
		/// </summary>
		/// <param name="save">True to save the license, false otherwise.</param>
		public void Deactivate(bool save)
		{
			// Clears the serial, resets every activation limit, and then resets the license with
			// the same id in the associated file.
			if (this.CanUnlock)
				this.SerialNumber = null;
			Limit[] limits = this.Limits.FindLimits(typeof(ActivationLimit), true);
			ActivationLimit al;
			if (limits != null)
			{
				foreach (Limit limit in limits)
				{
					al = (ActivationLimit)limit;
					al.Reset();
				}
			}
			if (this.File.AssociatedFile != null && System.IO.File.Exists(this.File.AssociatedFile))
			{
				LicenseFile lf = new LicenseFile(this.File.AssociatedFile, false);
				SecureLicense license = lf.Licenses[this.licenseId];
				if (license != null)
					license.Deactivate(save);
			}
			if (save)
				this.File.Save(this.File.Context, true, ActivationState.Default, true);
		}

		internal void Load(XmlReader r, byte[] key)
		{
			Environment2.CheckNotNull(r, "reader");
			this.EnsureWritable();
			try
			{
				// The version attribute is required and must not be below MinVersion. signature,
				// keyName and licenseId are optional and may be null.
				r.MoveToContent();
				string s = r.GetAttribute("version");
				if (s == null)
					throw new SecureLicenseException("E_InvalidVersion");
				this.version = new Version(s);
				if (this.version < MinVersion)
					throw new SecureLicenseException("E_InvalidVersion");

				this.signature = r.GetAttribute("signature");
				this.keyName = r.GetAttribute("keyName");
				this.licenseId = r.GetAttribute("licenseId");

				r.Read();
				r.MoveToContent();
				while (!r.EOF)
				{
					r.MoveToContent();
					if (r.IsStartElement())
					{
						switch (r.Name)
						{
							case "Data":
							{
								this.encryptedData = r.ReadElementString();
								this.needsDecryption = true;
								// Without a key, the Data text is kept and needsDecryption stays
								// set. TryDecrypt or CheckEncrypted can decrypt it later.
								if (key == null)
								{
									r.Read();
									continue;
								}
								XmlReader sr = DecryptData(key);
								if (sr != null)
								{
									this.needsDecryption = false;
									if (!this.ReadContent(sr))
										throw new SecureLicenseException("E_InvalidLicenseFile", null, ErrorSeverity.Normal);
								}
								sr.Close();
								continue;
							}
							case "Class":
							{
								s = r.GetAttribute("name");
								if (s != null && s.Length > 0)
									this.classes.Add(s);
								r.Skip();
								continue;
							}
							case "MetaValues":
							{
								this.metaValues.ReadXmlComplex(r);
								continue;
							}
							case "EditorState":
							{
								this.editorState.ReadXmlComplex(r);
								continue;
							}
							case "RegistrationInfo":
							{
								this.regInfo.ReadXmlComplex(r);
								continue;
							}
							// A nested License element ends this license's content.
							case "License":
								this.isDirty = false;
								return;
							// Any other element means the body is stored in plain text, and
							// ReadContent consumes it from here.
							default:
							{
								this.needsDecryption = false;
								this.isDirty = false;
								if (this.ReadContent(r))
									return;
								throw new SecureLicenseException("E_InvalidLicenseFile", null, ErrorSeverity.Normal);
							}
						}//switch
					}//if (r.IsStartElement())
					r.Read();
					break;
				}//while
				this.isDirty = false;
			}
			catch (Exception ex)
			{
				// Every failure surfaces as E_InvalidLicenseFile. An existing one is rethrown as
				// is, and anything else is wrapped.
				SecureLicenseException sle = ex as SecureLicenseException;
				if (sle != null && sle.ErrorCode == "E_InvalidLicenseFile")
					throw;
				else
					throw new SecureLicenseException("E_InvalidLicenseFile", ex, ErrorSeverity.Normal);
			}
		}

		/// <summary>
		/// Reverses the Data layout written by Save: byte 0 is a marker, bytes 1 to 16 are the IV,
		/// and the rest is ciphertext. For a 65-byte buffer the IV is bytes 1 to 16 and 48 bytes
		/// are decrypted from offset 17. Returns null for a null key or a header mismatch.
		/// </summary>
		private XmlReader DecryptData(byte[] key)
		{
			if (key != null)
			{
				byte[] bytes = Convert.FromBase64String(this.encryptedData);
				CryptoUtils.CleanBytesCheck(bytes);
				byte[] ivBytes = new byte[16];
				Buffer.BlockCopy(bytes, 1, ivBytes, 0, 16);
				using (Rijndael rkey = new RijndaelManaged())
				{
					rkey.IV = ivBytes;
					rkey.Key = key;
					bytes = rkey.CreateDecryptor().TransformFinalBlock(bytes, 17, bytes.Length - 16 - 1);
				}
				// A wrong key can still decrypt to bytes that pass padding. The content must then
				// start with IdentityHeader, or null is returned. This check only runs when the
				// output is longer than the header.
				if (bytes.Length > IdentityHeader.Length)
				{
					for (int i = 0; i < IdentityHeader.Length; i++)
					{
						if (bytes[i] != IdentityHeader[i])
							return null;
					}
				}
				XmlTextReader sr = new XmlTextReader(new MemoryStream(bytes, 0, bytes.Length, false, false));
				// External entities and DTDs in decrypted content are never resolved.
				sr.XmlResolver = null;
				// Steps past the wrapper start element, so ReadContent begins at its first child.
				sr.MoveToContent();
				sr.Read();
				return sr;
			}
			return null;
		}

		private bool ReadContent(XmlReader r)
		{
			// Fields are reset to their defaults before reading. Save omits attributes that hold
			// defaults, so an absent attribute must yield the default.
			this.values.Clear();
			this.serInfo.Clear();
			this.limits.Clear();
			this.eulaAddress = null;
			this.type = null;
			this.comment = null;
			this.requireAdminFirstRun = ValidationStatus.OnRequire;
			this.demandAuthenticationWeb = true;
			this.encryptedDataRequired = SecureStorageRequirement.Required;
			this.isTemplate = false;
			this.allowUnlock = false;
			r.MoveToContent();
			string s;
			int depth = r.Depth;
			while (!r.EOF)
			{
				r.MoveToContent();
				if (r.IsStartElement())
				{
					switch (r.Name)
					{
						case "SerialNumber":
						{
							if (!this.serInfo.Deserialize(r))
								return false;
							break;
						}
						case "Properties":
						{
							this.eulaAddress = Converter.CleanEulaAddressFromReader(r.GetAttribute("eulaAddress"));
							this.type = r.GetAttribute("type");
							s = r.GetAttribute("requireAdmin");
							if (s != null)
								this.requireAdminFirstRun = (ValidationStatus)Converter.ParseInt(s);
							// Attributes compared with "false" default to true when missing. Those
							// compared with "true" default to false. This matches what Save omits.
							this.demandAuthenticationWeb = r.GetAttribute("demandCredentials") != "false";
							this.impersonationWeb = r.GetAttribute("disallowImpersonation") != "false";
							s = r.GetAttribute("secureStorageRequirement");
							if (s != null)
								this.encryptedDataRequired = (SecureStorageRequirement)Converter.ParseInt(s);
							this.allowUnlock = r.GetAttribute("canUnlock") == "true";
							this.isTemplate = r.GetAttribute("isTemplate") == "true";
							this.hardFailureFormShown = r.GetAttribute("hardFailureIfFormShown") != "false";
							r.Skip();
							break;
						}
						case "Class":
						{
							s = r.GetAttribute("name");
							if (s != null && s.Length > 0)
								this.classes.Add(s);
							r.Skip();
							break;
						}
						case "Comments":
						{
							this.comment = r.ReadElementString();
							continue;
						}
						case "Values":
						{
							this.values.ReadXmlComplex(r);
							break;
						}
						case "EditorState":
						{
							this.editorState.ReadXmlComplex(r);
							break;
						}
						case "MetaValues":
						{
							this.metaValues.ReadXmlComplex(r);
							break;
						}
						case "RegistrationInfo":
						{
							this.regInfo.ReadXmlComplex(r);
							break;
						}
						case "Resources":
						{
							this.resources.ReadXml(r);
							break;
						}
						case "Limit":
						{
							Limit limit = Limit.CreateFromReader(r, this);
							if (limit == null)
								return false;
							this.limits.Add(limit);
							break;
						}
						default:
						{
							r.Read();
							break;
						}
					}//switch
				}
				else
				{
					r.Read();
					// An end tag at or above the starting depth closes the body.
					if (r.Depth <= depth)
						break;
				}
				continue;
			}
			this.isDirty = false;
			return true;
		}

		/// <summary>
		/// Tries to decrypt the encrypted serial number and limit contents if they haven't already been decrypted.
		/// </summary>
		/// <param name="key">The encryption key to use to decrypt.</param>
		public bool TryDecrypt(byte[] key)
		{
			return this.TryDecryptWith(key, false);
		}

		/// <summary>
		/// Tries to decrypt the encrypted serial number and limit contents if they haven't already been decrypted.
		/// </summary>
		/// <param name="key">The encryption key to use to decrypt.</param>
		/// <param name="throwOnError">True to rethrow cryptographic errors.</param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool TryDecryptWith(byte[] key, bool throwOnError)
		{
			// A null key only reports whether the license is already decrypted.
			if (key == null)
				return !this.needsDecryption;
			if (this.needsDecryption)
			{
				try
				{
					if (this.encryptedData == null)
						return false;
					XmlReader xr = this.DecryptData(key);
					if (xr != null)
					{
						// inCheck suppresses writable checks and change handling while the fields
						// are repopulated. finally always clears it.
						this.inCheck = true;
						try
						{
							if (this.ReadContent(xr))
							{
								this.needsDecryption = false;
								return true;
							}
						}
						finally
						{
							this.inCheck = false;
						}
						return false;
					}
					return false;
				}
				catch (CryptographicException)
				{
					if (throwOnError)
						throw;
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Serializes the license and saves it to an XML writer.
		/// </summary>
		/// <param name="writer">The writer to serialize to.</param>
		/// <param name="format">The format to write.</param>
		/// <param name="key">The encryption key to use to encrypt. May be null to save decrypted data.</param>
		public bool Save(XmlWriter writer, ActivationState format, byte[] key)
		{
			Environment2.CheckNotNull(writer, "writer");
			// Formats other than Default need the plain body, so decryption is attempted first
			// when a key is given.
			if (format != ActivationState.Default && this.needsDecryption && key != null)
				this.TryDecrypt(key);
			writer.WriteStartElement("License");
			writer.WriteAttributeString("version", this.version.ToString());
			if (format == ActivationState.Default && this.keyName != null
				&& this.keyName.Length > 0)
				writer.WriteAttributeString("keyName", this.keyName);
			// licenseId may be null after Load reads a file without the attribute. A new id is
			// assigned here so the attribute is always written.
			if (this.licenseId == null)
				this.licenseId = Guid.NewGuid().ToString("N");
			writer.WriteAttributeString("licenseId", this.licenseId);
			// keyName, signature, MetaValues, RegistrationInfo and EditorState are written only in
			// the default format. They sit outside the encrypted Data element.
			if (format == ActivationState.Default && this.signature != null)
				writer.WriteAttributeString("signature", this.signature);
			if (!this.needsDecryption)
			{
				XmlWriter xw = writer;
				StringWriter sw = null;
				// In the default format with a key, the body goes to a separate "Root" document in
				// memory and is encrypted into a single Data element. Otherwise it goes straight
				// to the writer.
				if (format == ActivationState.Default && key != null)
				{
					sw = new StringWriter();
					xw = new XmlTextWriter(sw) { Formatting = Formatting.Indented, Indentation = 1, IndentChar = '\t' };
					xw.WriteStartElement("Root");
				}
				// Without a key, previously encrypted data is written back as is. Only when
				// nothing is cached is the body written in plain text.
				if (this.encryptedData != null && key == null)
				{
					writer.WriteStartElement("Data");
					writer.WriteString(this.encryptedData);
					writer.WriteEndElement();
				}
				else
				{
					xw.WriteStartElement("Properties");
					if (this.isTemplate)
						xw.WriteAttributeString("isTemplate", "true");
					if (this.allowUnlock)
						xw.WriteAttributeString("canUnlock", "true");
					if (this.type != null && this.type.Length > 0)
						xw.WriteAttributeString("type", this.type);
					if (this.hardFailureFormShown == false)
						xw.WriteAttributeString("hardFailureIfFormShown", "false");
					if (this.eulaAddress != null)
						xw.WriteAttributeString("eulaAddress", Converter.CleanEulaAddressToWrite(this.eulaAddress));
					if (this.requireAdminFirstRun != ValidationStatus.OnRequire)
						xw.WriteAttributeString("requireAdmin", ((int)this.requireAdminFirstRun).ToString());
					if (this.demandAuthenticationWeb == false)
						xw.WriteAttributeString("demandCredentials", "false");
					if (this.impersonationWeb == false)
						xw.WriteAttributeString("disallowImpersonation", "false");
					if (this.encryptedDataRequired != SecureStorageRequirement.Required)
						xw.WriteAttributeString("secureStorageRequirement", ((int)this.encryptedDataRequired).ToString());
					xw.WriteEndElement();
					this.serInfo.Serialize(xw, format);
					foreach (Limit limit in this.limits)
					{
						if (!limit.Serialize(xw, format))
							return false;
					}

					this.values.WriteXmlComplex(xw, "Values");

					if (this.comment != null && this.comment.Length > 0)
					{
						xw.WriteStartElement("Comments");
						xw.WriteCData(this.comment);
						xw.WriteEndElement();
					}
					this.resources.WriteXml(xw, format);
					if (!ReferenceEquals(writer, xw))
					{
						xw.WriteEndElement();
						if (this.isDirty && key == null)
							throw new SecureLicenseException("E_CannotSaveEncryptedWithoutKey");
						string data = sw.ToString();
						// The cached text is written unchanged unless the license is dirty or
						// nothing is cached. An unchanged license therefore keeps the same
						// ciphertext across saves.
						if (this.isDirty || this.encryptedData == null)
						{
							if (key != null)
							{
								// Encrypted layout: one 0xFF marker byte, the 16-byte IV, then the
								// ciphertext. DecryptData reads the same layout. A new IV is
								// generated each time the data is re-encrypted.
								byte[] bytes = Encoding.UTF8.GetBytes(data);
								using (Rijndael rkey = new RijndaelManaged())
								{
									rkey.Key = key;
									rkey.GenerateIV();
									using (MemoryStream ms = new MemoryStream())
									{
										bytes = rkey.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length);
										byte[] ivBytes = rkey.IV;
										rkey.Clear();
										ms.WriteByte(0xFF);
										ms.Write(ivBytes, 0, ivBytes.Length);
										ms.Write(bytes, 0, bytes.Length);
										bytes = ms.ToArray();
										CryptoUtils.CleanBytesCheck(bytes);
									}
								}
								// The Base64 text is split into 80-character lines, each led by a
								// newline and three tabs, then closed with a newline and two tabs.
								// For example, 200 characters become lines of 80, 80 and 40.
								string all = Convert.ToBase64String(bytes);
								StringBuilder sb = new StringBuilder(all.Length);
								for (int i = 0; i < all.Length; i += 80)
								{
									sb.Append("\r\n\t\t\t");
									sb.Append(all, i, Math.Min(all.Length - i, 80));
								}
								sb.Append("\r\n\t\t");
								this.encryptedData = sb.ToString();
								this.isDirty = false;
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
			foreach (string className in this.classes)
			{
				writer.WriteStartElement("Class");
				writer.WriteAttributeString("name", className);
				writer.WriteEndElement();
			}
			if (format == ActivationState.Default)
			{
				this.metaValues.WriteXmlComplex(writer, "MetaValues");
				this.regInfo.WriteXmlComplex(writer, "RegistrationInfo");
				this.editorState.WriteXmlComplex(writer, "EditorState");
			}
			writer.WriteEndElement();
			// Cached encrypted text that no longer matches the content is dropped so the next save
			// rebuilds it.
			if (this.isDirty)
				this.encryptedData = null;
			// A Trial-format save leaves the dirty flag as it was, so a later default save still
			// rewrites the data.
			if (format != ActivationState.Trial)
				this.isDirty = false;
			return true;
		}

		/// <summary>
		/// Deserializes the license from an XML string.
		/// </summary>
		/// <param name="xml">The XML of the license.</param>
		public void LoadFromString(string xml)
		{
			XmlTextReader r = new XmlTextReader(xml, XmlNodeType.Element, null);
			r.XmlResolver = null;
			this.Load(r, null);
			r.Close();
		}

		/// <summary>
		/// Serializes the license to a string.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string SaveToString(byte[] key)
		{
			StringWriter sw = new StringWriter();
			XmlTextWriter xw = new XmlTextWriter(sw);
			xw.Formatting = Formatting.Indented;
			xw.IndentChar = '\t';
			xw.Indentation = 1;
			this.Save(xw, ActivationState.Default, key);
			xw.Close();
			return sw.ToString();
		}

		/// <summary>
		/// Serializes the license to a string.
		/// </summary>
		public string ToXmlString()
		{
			return this.SaveToString(null);
		}

		/// <summary>
		/// Returns a string representation of the license.
		/// </summary>
		public override string ToString()
		{
			string str = this.type == null || this.type.Trim().Length == 0 ? this.licenseId : this.type;
			if (this.needsDecryption)
				return string.Format("{0} (Still Encrypted)", str);
			string serx = this.SerialNumber == null ? this.SerialNumberInfo.DefaultSerial : this.SerialNumber;
			if (serx == null)
				return str;
			return string.Format("{0} ({1})", str, serx);
		}

		/// <summary>
		/// Sets the collections to read-only.
		/// </summary>
		void IChange.MakeReadOnly()
		{
			this.isReadOnly = true;
			// Stamps endExpiration, which Validate requires to be non-zero.
			this.endExpiration = DateTime.Now.Ticks;
			this.classes.MakeReadOnly();
			((IChange)this.values).MakeReadOnly();
			this.resources.MakeReadOnly();
			((IChange)this.serInfo).MakeReadOnly();
			if (this.licenseFile != null)
				this.licenseFile.MakeReadOnly();
			this.limits.MakeReadOnly();
			foreach (Limit limit in this.limits)
				limit.MakeReadOnly();
		}

		/// <summary>
		/// Checks to see if the object being modified is read-only.
		/// </summary>
		internal void CheckWritable(bool ignoreEncrypted)
		{
			// During decryption, content is written without checks and without marking the license
			// dirty.
			if (this.inCheck)
				return;
			if (this.isReadOnly)
				throw new SecureLicenseException("E_LicenseReadOnly");
			// ignoreEncrypted lets KeyName change while the body is still encrypted, because
			// keyName is stored outside Data.
			if (this.needsDecryption && ignoreEncrypted == false && this.inCheck == false)
				throw new SecureLicenseException("E_LicenseStillEncrypted");
			// Setters call this before comparing values, so assigning an unchanged value still
			// marks the license dirty.
			this.isDirty = true;
		}

		internal void EnsureWritable()
		{
			this.CheckWritable(false);
		}

		private void CheckEncrypted()
		{
			if (this.needsDecryption)
			{
				try
				{
					// Gives a registered verification delegate the chance to decrypt first. Its
					// exceptions are ignored, and only the encrypted state decides whether this
					// throws.
					if (SyncRoot.VerificationDelegate != null)
						SyncRoot.VerificationDelegate.TriggerIfNeeded(this);
				}
				catch (Exception)
				{ }
				if (this.needsDecryption)
					throw new SecureLicenseException("E_LicenseStillEncrypted");
			}
		}

		/// <summary>
		/// Provides the license with a thread to check for expiration.
		/// </summary>
		public void StartWatchdog()
		{
			if (this.isStrongNamed && this.expirationThread == null)
			{
				this.expirationThread = new Thread(new ThreadStart(this.__expirationThreadRun));
				this.expirationThread.Start();
			}
		}

		private void __expirationThreadRun()
		{
			lock (SyncRoot.Lock)
			{
				this.expirationThread = null;
			}
		}

		internal void PersistIfDirty(ValidationContext context, bool forceSave)
		{
			// Saves through the file only when dirty or forced.
			if (this.isDirty || forceSave)
				this.licenseFile.SaveIfValidated(context, true);
		}

		/// <summary>
		/// Clears the internal caches of valid controls for this license.
		/// </summary>
		internal void ResetCache()
		{
			Environment2.ClearAssemblyCache(typeof(SecureLicense).Assembly);
			this.SessionCache.Clear();
		}

		/// <summary>
		/// Returns the value of a particular time limit declared in this license instance.
		/// </summary>
		/// <returns>The monitor of the limit or null if it doesn't exist.</returns>
		public TimeLimitMonitor GetTimeLimit(string name)
		{
			TimeLimit limit = this.Limits[name] as TimeLimit;
			if (limit == null)
				return null;
			return limit.GetMonitor();
		}

		/// <summary>
		/// Returns the value of the first time limit declared in this license instance.
		/// </summary>
		/// <returns>The monitor of the first time limit or null if it doesn't exist.</returns>
		public TimeLimitMonitor GetDefaultTimeLimit()
		{
			TimeLimit limit = this.Limits.FindLimit(typeof(TimeLimit), true) as TimeLimit;
			if (limit == null)
				return null;
			return limit.GetMonitor();
		}

		/// <summary>
		/// Returns the value of a particular use limit declared in this license instance.
		/// </summary>
		/// <returns>The use count of the limit or null if it doesn't exist.</returns>
		public UseCount GetUseLimit(string name)
		{
			UseLimit limit = this.Limits[name] as UseLimit;
			if (limit == null)
				return null;
			return limit.GetUseCount();
		}

		/// <summary>
		/// Returns the value of the first use limit declared in this license instance.
		/// </summary>
		/// <returns>The use count of the first use limit or null if it doesn't exist.</returns>
		public UseCount GetDefaultUseLimit()
		{
			UseLimit limit = this.Limits.FindLimit(typeof(UseLimit), true) as UseLimit;
			if (limit == null)
				return null;
			return limit.GetUseCount();
		}

		/// <summary>
		/// Subscribes to or unsubscribes from the change notifications of an added or removed child item.
		/// </summary>
		/// <param name="e">The collection change.</param>
		public void SubscribeChildChanges(CollectionChange e)
		{
			IChange change = e.Value as IChange;
			if (e.Action == CollectionChangeAction.Add)
			{
				// The handler is created once and reused, so removing an item detaches the same
				// delegate that was attached.
				if (this.limChange == null)
					this.limChange = new ChangeEventHandler(this._onLimitChanged);
				change.Changed += this.limChange;
			}
			else if (e.Action == CollectionChangeAction.Remove)
				change.Changed -= this.limChange;
		}

		/// <summary>
		/// Returns a value indicating whether a particular license feature is enabled.
		/// </summary>
		/// <param name="feature">The feature value to check for.</param>
		public bool HasFlag(LicenseFeature feature)
		{
			this.CheckEncrypted();
			if (this.serInfo.Serial == null || this.compressedData == null)
				return false;
			// Every bit in feature must be set in byte 0. Feature 0x04 with byte 0x0C is true;
			// with 0x08 it is false. No serial or no compressed data gives false.
			return ((this.compressedData[0] & (int)feature) == (int)feature);
		}

		/// <summary>
		/// Returns a value indicating whether a particular license property is enabled.
		/// </summary>
		/// <param name="property">The property name to check for.</param>
		public bool HasFeature(string property)
		{
			this.CheckEncrypted();
			int i = this.serInfo.CustomProperties.IndexOf(property);
			if (i == -1)
				return false;
			// A custom property at index i maps to bit 1 << i. Only indexes 0 to 7 fit in byte 0,
			// so index 8 or higher is always false.
			return HasFlag((LicenseFeature)(1 << i));
		}

		/// <summary>
		/// Opens a stream for an XML resource.
		/// </summary>
		/// <param name="resName">The name of the resource within the license resource collection or embedded in the assembly.</param>
		/// <returns>A stream for reading the resource.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static Stream OpenStream(ref string resName)
		{
			return Converter.GetXmlResourceStream(ref resName, null);
		}

		/// <summary>
		/// Checks to see whether the license contains a particular class.
		/// </summary>
		/// <param name="fullName">The class name to check.</param>
		/// <returns>True if the license contains the class.</returns>
		public bool IsComponentAllowed(string fullName)
		{
			// An empty class list or a "*" entry allows every component.
			return (classes.Count == 0 || classes.Contains("*") || classes.Contains(fullName));
		}
		#endregion//Public Methods

		#region ISerializable Members

		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Stored as XML saved without a key, so cached encrypted data is carried over as is.
			info.AddValue("SecureLicense", this.ToXmlString());
		}

		private SecureLicense(SerializationInfo info, StreamingContext context)
		{
			this.limits = new LimitCollection(this, this);
			this.LoadFromString(info.GetValue("SecureLicense", typeof(String)) as string);
		}

		#endregion//ISerializable Members

		#region Internal Declarations
		/// <summary>First format version.</summary>
		internal static readonly Version MinVersion = new Version(3, 0);

		/// <summary>List of all supported versions.</summary>
		internal static readonly Version[] SupportedVersions = { MinVersion };

		/// <summary>Current format version.</summary>
		public static readonly Version CurrentVersion = MinVersion;

		#endregion//Internal Declarations

		#region Private Declarations

		private bool isDirty = true;
		private string signature;
		internal ArrayList pendingItems;
		private byte[] compressedData;
		private bool isStrongNamed;
		internal bool needsSave;
		private ChangeEventHandler _EventChanged;
		private ChangeEventHandler limChange;
		private Version version = CurrentVersion;
		private string keyName;
		private string comment;
		internal LicenseFile licenseFile;
		private LimitCollection limits;
		private StringCollection classes;
		private LicenseValuesDictionary values;
		private LicenseValuesDictionary metaValues;
		private LicenseValuesDictionary regInfo;
		private LicenseValuesDictionary editorState = new LicenseValuesDictionary();
		private LicenseResourceCollection resources;
		private string eulaAddress;
		private string type;
		private string licenseId = Guid.NewGuid().ToString("N");
		private ValidationStatus requireAdminFirstRun = ValidationStatus.OnRequire;
		private bool demandAuthenticationWeb = true;
		private bool impersonationWeb = true;
		private SecureStorageRequirement encryptedDataRequired = SecureStorageRequirement.Required;
		private SerialNumberInfo serInfo;
		private bool allowUnlock;
		private bool hardFailureFormShown = true;
		private bool checkerActive;
		private bool inCheck;
		private CacheEntry sessionEntry;
		private bool needsDecryption = false;
		private bool isTemplate;
		private string encryptedData;//non-null if serial info couldn't be read due to wrong key
		private bool allowContinueOnFailure;
		private bool isReadOnly;
		private bool serialChanged;

		private static Hashtable sessions = new Hashtable();
		private long endExpiration;
		private EventHandler runExpirationThread;

		/// <summary>
		/// Expected leading bytes of decrypted content. A mismatch marks the key as wrong.
		/// </summary>
		private static readonly byte[] IdentityHeader = new byte[] {
			0x3C, 0x52, 0x6F, 0x6F, 0x74, 0x3E
		};

		private Thread expirationThread;
		#endregion//Private Declarations

		/// <summary>
		/// LastAccess is in UTC and drives the idle pruning in SessionCache.
		/// </summary>
		private sealed class CacheEntry
		{
			public Hashtable Items = new Hashtable();
			public DateTime LastAccess = DateTime.UtcNow;
		}
	}//SecureLicense

	#endregion//class SecureLicense
}//namespace
