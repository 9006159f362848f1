using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3 {
	/// <summary>Represents the limitation on a license where the user must register.</summary>
    [Serializable]
    public class RegistrationLimit : SuperFormLimit, IPurchaseLimit, IServerLimit {
		bool _isMandatory;
		int _reminderPeriod;
		CustomRegistrationFieldCollection _customFields;
		string _followUpUrl;
		string _privacyPolicyAddress;
		string _purchaseUrl;
		UriCollection _servers = new UriCollection();
        bool _canSkipServer;
        int _serverRetries;
		DateTime _nextReminder = DateTime.MinValue;
		bool _autoShowForm = true;
		string _logoResource;
		StringCollection _requiredFields;
		string _serialNumberMask;
		bool _isRegistered;
		bool _showActivationOption;

        /// <summary>
        /// The collection handlers forward item changes as changes to this limit under the
        /// property's name.
        /// </summary>
        public RegistrationLimit() {
            _customFields = new CustomRegistrationFieldCollection();
            _customFields.Changed += _customFields_Changed;
            _requiredFields = new StringCollection();
            _requiredFields.Changed += _requiredFields_Changed;
			_servers.Changed += _servers_Changed;
        }

		private void _servers_Changed(object sender, CollectionEventArgs e) {
			OnCollectionChanged(sender, "Servers", e);
		}

        private void _requiredFields_Changed(object sender, CollectionEventArgs e) {
            OnCollectionChanged(sender, "RequiredFields", e);
        }

        private void _customFields_Changed(object sender, CollectionEventArgs e) {
            OnCollectionChanged(sender, "CustomFields", e);
        }
		/// <summary>Gets or sets whether or not the user must register.  Users cannot "register later" if <b>True</b>.</summary>
		public bool IsMandatory { get { return _isMandatory; } set { AssertNotReadOnly(); if (_isMandatory != value) { _isMandatory = value; OnChanged("IsMandatory"); } } }

		/// <summary>Gets or sets the number of days between reminders to the user to register.</summary>
		/// <remarks>Ignored if <see cref="IsMandatory"/> is <b>True</b>.  Zero indicatese that there should
		/// be no reminders.</remarks>
		public int ReminderPeriod { get { return _reminderPeriod; } set { AssertNotReadOnly(); Check.GreaterThanEqual(value, 0, "ReminderPeriod"); if (_reminderPeriod != value) { _reminderPeriod = value; OnChanged("ReminderPeriod"); } } }

		/// <summary>Gets the collection of <see cref="CustomRegistrationField"/>s required by the vendor.</summary>
		public CustomRegistrationFieldCollection CustomFields { get { return _customFields; } }

		/// <summary>Gets or sets the <see cref="Url"/> to open after a successful user registation.</summary>
		public string FollowUpUrl { get { return _followUpUrl; } set { AssertNotReadOnly(); if (_followUpUrl != value) { SharedToolbox.ValidateUrl(value, true); _followUpUrl = value; OnChanged("FollowUpUrl"); } } }

		/// <summary>Gets or sets the web address for the vendor's privacy policy.</summary>
		public string PrivacyPolicyAddress { get { return _privacyPolicyAddress; } set { AssertNotReadOnly(); if (_privacyPolicyAddress != value) { SharedToolbox.ValidateUrl(value, true); _privacyPolicyAddress = value; OnChanged("PrivacyPolicyAddress"); } } }

		/// <summary>Gets or sets the web address where the user can purchase this license.</summary>
		/// <remarks>This address is used by default in the <see cref="InvalidLimit"/> dialog when the software is disabled.</remarks>
		public string PurchaseUrl { get { return _purchaseUrl; } set { AssertNotReadOnly(); if (_purchaseUrl != value) { SharedToolbox.ValidateUrl(value, true); _purchaseUrl = value; OnChanged("PurchaseUrl"); } } }

		/// <summary>Gets the server addresses where the user can register online.</summary>
		public UriCollection Servers { get { return _servers; } }

        public bool CanSkipServer { get { return _canSkipServer; } set { AssertNotReadOnly(); if (_canSkipServer != value) { _canSkipServer = value; OnChanged("CanSkipServer"); } } }

        public int ServerRetries { get { return _serverRetries; } set { AssertNotReadOnly(); if (_serverRetries != value) { _serverRetries = value; OnChanged("ServerRetries"); } } }

		/// <summary>Gets or sets an optional URL for the logo resource of the <see cref="RegistrationLimit"/> user interface.</summary>
		public string LogoResource { get { return _logoResource; } set { AssertNotReadOnly(); if (_logoResource != value) { SharedToolbox.ValidateUrl(value, true); _logoResource = value; OnChanged("LogoResource"); } } }

        public StringCollection RequiredFields { get { return _requiredFields; } }

		/// <summary>Gets or sets the serial number mask, which will be used to validate user input.</summary>
        public string SerialNumberMask { get { return _serialNumberMask; } set { AssertNotReadOnly(); if (_serialNumberMask != value) { _serialNumberMask = value; OnChanged("SerialNumberMask"); } } }

		/// <summary>Gets or sets whether or not the user has registered.</summary>
        public bool IsRegistered { get { return _isRegistered; } set { AssertNotReadOnly(); if (_isRegistered != value) { _isRegistered = value; OnChanged("IsRegistered"); } } }

		/// <summary>Gets or sets when the next reminder to register will be displayed.</summary>
        public DateTime NextReminder { get { return _nextReminder; } set { AssertNotReadOnly(); if (_nextReminder != value) { _nextReminder = value; OnChanged("NextReminder"); } } }

		/// <summary>Gets or sets whether or not activation is enabled from the registration screen.</summary>
		public bool ShowActivationOption { get { return _showActivationOption; } set { AssertNotReadOnly(); if (_showActivationOption != value) { _showActivationOption = value; OnChanged("ShowActivationOption"); } } }

        /// <target target="docs">See <see cref="Limit"/>.</target>
        public override string Description { get { return SR.GetString("M_RegistrationLimitDescription"); } }

        /// <target target="docs">See <see cref="Limit"/>.</target>
        public override string Name { get { return "Registration"; } }
		
        /// <target target="docs">See <see cref="Limit"/>.</target>
		public override bool IsGui { get { return _autoShowForm || base.IsGui; } }

		/// <summary>Gets or sets whether or not the <see cref="RegistrationLimit"/> triggers automatic GUI.</summary>
		public bool AutoShowForm { get { return _autoShowForm; } set { AssertNotReadOnly(); if (_autoShowForm != value) { _autoShowForm = value; OnChanged("AutoShowForm"); } } }

		/// <summary>Makes the instance read-only.</summary>
		/// <remarks>As a side-effect, many of the collections, such as <see cref="CustomRegistrationFieldCollection"/>
		/// also become read-only.</remarks>
        protected internal override void MakeReadOnly() {
            base.MakeReadOnly();
            _customFields.MakeReadOnly();
            _requiredFields.MakeReadOnly();
        }

        /// <target target="docs">See <see cref="Limit.Validate"/>.</target>
        public override ValidationResult Validate(SecureLicenseContext context) {
            // A registered license always falls through to the base checks.
            if (_isRegistered) return base.Validate(context);
            // Without a GUI, the user cannot be asked. Mandatory registration then fails, and
            // optional registration is let through.
            if (!context.CanShowWindowsForm) {
                if (_isMandatory) return context.ReportError("E_NotRegistered", this);
                return base.Validate(context);
            }
            // Optional registration is deferred once the form has been shown, or while the next
            // reminder lies in the future.
            if (!_isMandatory && (FormShown || _nextReminder > context.CurrentDateAndTime)) return base.Validate(context);
            // With automatic display off, only mandatory registration blocks the license.
            if (!_autoShowForm) {
                if (!_isMandatory) return base.Validate(context);
                return context.ReportError("E_NotRegistered", this);
            }
            return base.Validate(context);
        }

        public override PeekResult Peek(SecureLicenseContext context) {
            // An unregistered license that shows its form automatically reports that it needs the
            // user.
            if (!_isRegistered && _autoShowForm) return PeekResult.NeedsUser;
            return base.Peek(context);
        }

        protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing) {
            // The registered flag and the next reminder are written only for ToPackage saves. For
            // other save types, reading back gives false and DateTime.MinValue.
            if (signing == LicenseSaveType.Normal && _isRegistered) writer.WriteAttributeString("isRegistered", "true");
            if (_isMandatory) writer.WriteAttributeString("isMandatory", "true");
            if (_showActivationOption) writer.WriteAttributeString("showActivationOption", "true");
            if (_canSkipServer) writer.WriteAttributeString("canSkipServer", "true");
            // Zero retries and a zero reminder period are omitted. ReadFromXml restores 0 for each
            // missing attribute.
            if (_serverRetries > 0) writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
			if (!_autoShowForm) writer.WriteAttributeString("autoShowForm", "false");
			if (_reminderPeriod > 0) writer.WriteAttributeString("reminderPeriod", _reminderPeriod.ToString());
			if (signing == LicenseSaveType.Normal && _nextReminder != DateTime.MinValue) writer.WriteAttributeString("nextReminder", Toolbox.FormatSortableDate(_nextReminder));
			if (_serialNumberMask != null) writer.WriteAttributeString("serialNumberMask", _serialNumberMask);
			if (_purchaseUrl != null) writer.WriteAttributeString("purchaseUrl", Toolbox.XmlEncode(_purchaseUrl));
			if (_followUpUrl != null) writer.WriteAttributeString("followUpUrl", Toolbox.XmlEncode(_followUpUrl));
			if (_privacyPolicyAddress != null) writer.WriteAttributeString("privacyPolicyAddress", Toolbox.XmlEncode(_privacyPolicyAddress));
			if (_logoResource != null) writer.WriteAttributeString("logoResource", Toolbox.XmlEncode(_logoResource));

			// The base content is written after all attributes, because attributes must come
			// before any child element the base writes.
			if (!base.WriteToXml(writer, signing)) return false;
            
			// Child elements follow a fixed layout: required fields, then Custom, then Server.
			// ReadFromXml accepts them in any order.
			if (_requiredFields.Count > 0) _requiredFields.WriteToXml(writer, null, "Required", "field");
            foreach(CustomRegistrationField field in _customFields) {
                writer.WriteStartElement("Custom");
                // A custom field without a name makes the whole save return false.
                if (field.Name == null) return false;
                writer.WriteAttributeString("field", field.Name);
                if (field.DisplayName != null) writer.WriteAttributeString("displayName", field.DisplayName);
				// The field type is stored as its integer value, and ReadFromXml casts it back.
				writer.WriteAttributeString("type", ((int) field.FieldType).ToString());
                if (field.CustomTypeName != null && field.FieldType == CustomFieldType.Custom) writer.WriteAttributeString("customType", field.CustomTypeName);
                writer.WriteEndElement();
			}
			foreach(string serverAddress in _servers) {
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", Toolbox.XmlEncode(serverAddress));
				writer.WriteEndElement();
			}
			return true;
        }

        protected override bool ReadFromXml(XmlReader reader) {
			// All collections and fields are reset before reading, so reusing an instance never
			// mixes in old values.
			_servers.Clear();
            _canSkipServer = reader.GetAttribute("canSkipServer") == "true";
			string vout = reader.GetAttribute("serverRetries");
			if (vout != null) _serverRetries = Toolbox.FastParseInt32(vout); else _serverRetries = 0;
            _customFields.Clear();
            _requiredFields.Clear();
            _isMandatory = reader.GetAttribute("isMandatory") == "true";
			_autoShowForm = reader.GetAttribute("autoShowForm") != "false";
            _isRegistered = reader.GetAttribute("isRegistered") == "true";
            _serialNumberMask = reader.GetAttribute("serialNumberMask");
			_showActivationOption = reader.GetAttribute("showActivationOption") == "true";
			vout = reader.GetAttribute("reminderPeriod");
			if (vout != null) _reminderPeriod = Toolbox.FastParseInt32(vout); else _reminderPeriod = 0;
			vout = reader.GetAttribute("nextReminder");
			// A missing nextReminder means no reminder is pending, because DateTime.MinValue is
			// never in the future.
			if (vout != null) _nextReminder = Toolbox.FastParseSortableDate(vout); else _nextReminder = DateTime.MinValue;
			_purchaseUrl = Toolbox.XmlDecode(reader.GetAttribute("purchaseUrl"));
			_followUpUrl = Toolbox.XmlDecode(reader.GetAttribute("followUpUrl"));
			_privacyPolicyAddress = Toolbox.XmlDecode(reader.GetAttribute("privacyPolicyAddress"));
			_logoResource = Toolbox.XmlDecode(reader.GetAttribute("logoResource"));
            if (!base.ReadFromXml(reader)) return false;
            // An empty element has no children. It is consumed, and reading stops with success.
            if (reader.IsEmptyElement) {
                reader.Read();
                return true;
            }
            reader.Read();
            while (!reader.EOF) {
                // Reaching the closing tag consumes it and ends the loop.
                if (!reader.IsStartElement()) {
					reader.Read();
					break;
				}
                switch(reader.Name) {
                    case "Server":
                        vout = reader.GetAttribute("address");
                        // A Server or Custom element missing a required attribute fails the whole
                        // read.
                        if (vout == null) return false;
				        _servers.Add(Toolbox.XmlDecode(vout));
                        reader.Read();
                        break;
                    case "Custom": {
                        string field = reader.GetAttribute("field");
                        if (field == null) return false;
                        string displayName = reader.GetAttribute("displayName");
                        vout = reader.GetAttribute("type");
                        if (vout == null) return false;
                        string customTypeName = reader.GetAttribute("customType");
                        _customFields.Add(new CustomRegistrationField(field, displayName, (CustomFieldType) Toolbox.FastParseInt32(vout), customTypeName));
                        reader.Read();
                        break;
                    }
                    case "Required":
                        _requiredFields.ReadFromXml(reader, null, "Required", "field", false);
                        break;
					case "Limit":
						if (!ReadChildLimit(reader)) return false;
						break;
                    default:
                        // Unknown child elements are skipped, so files with extra elements still
                        // load.
                        reader.Skip();
                        break;
                }
            }
            return true;
        }

		/// <summary>Called to hide the user registration and set the next time the registration screen is shown.</summary>
		/// <returns>True if the 'Register Later' option is avaialble.</returns>
		/// <remarks>You should call this method only when the user has actively decided not to register.  
		/// <see cref="RegistrationLimit"/> will automatically be displayed each time in it's parent is checked
		/// with the end-user in a GUI-capable environment, where <see cref="IsGui"/> returns <b>True</b>.
		/// This method will have no effect if <see cref="IsMandatory"/> is <b>True</b>.</remarks>
        public virtual bool RegisterLater(SecureLicenseContext context) {
            // Mandatory registration cannot be postponed.
            if (_isMandatory) return false;
            if (_reminderPeriod > 0) {
                // With a period of 7, the next reminder is set to the current time plus 7 days,
                // and Validate lets the license through until then. A period of 0 leaves the
                // reminder unchanged.
                _nextReminder = context.CurrentDateAndTime.AddDays(_reminderPeriod);
				OnChanged("NextReminder");
			}
            return true;
        }

		/// <summary>Called to indicate that the user does not want to register.</summary>
		/// <returns>True if the user is not required to register.</returns>
		/// <remarks>You should call this method only when the user has actively decided not to register.  
		/// <see cref="RegistrationLimit"/> will automatically be displayed each time the license is checked with 
		/// the end-user in a GUI-capable environment.</remarks>
        public virtual bool DontRegister(SecureLicenseContext context) {
            if (_isMandatory)  return false;
            // Declining optional registration is recorded as registered, so the form no longer
            // blocks Validate.
            _isRegistered = true;
			OnChanged("IsRegistered");
            return true;
        }

        /// <summary>Unlocks the license using registration values.</summary>
        /// <param name="context">The current <see cref="SecureLicenseContext"/>.</param>
        /// <param name="reportError">Indicates whether or not <see cref="ValidationRecord"/>s are returned with the <see cref="ValidationResult"/>.</param>
        /// <param name="registrationInfo">A <see cref="LicenseValuesDictionary"/> of values for registration.</param>
        public ValidationResult Register(SecureLicenseContext context, bool reportError, LicenseValuesDictionary registrationInfo) {
            return RegisterInternal(context, reportError, new object[] { registrationInfo });
        }

        /// <summary>
        /// The args array carries the registration values, so the same routine can be passed to
        /// AsyncValidationRequest.
        /// </summary>
        private ValidationResult RegisterInternal(SecureLicenseContext context, bool reportError, object[] args) {
            try {
				bool performRegistration = false;
				SecureLicense targetLicense = License;
                LicenseValuesDictionary registrationInfo = args[0] as LicenseValuesDictionary;
				// The serial path runs only when another license in the same file can be unlocked
				// by serial number.
				foreach(SecureLicense license in License.LicenseFile.Licenses) {
					if (license != License && license.CanUnlockBySerial) {
						performRegistration = true;
						break;
					}
				}
				if (performRegistration) {
					string serialNumber = registrationInfo["serialNumber"];
					targetLicense = FindTargetLicense(context, serialNumber);
					// If no license accepts the serial, or unlocking it fails, registration is
					// canceled and nothing is copied.
					if (targetLicense == null || !targetLicense.TryUnlockBySerial(context, serialNumber)) return ValidationResult.Canceled;
				}
								
                // Every entry is copied into the target license. A key or value that is not a
                // string is stored as null.
                foreach(System.Collections.DictionaryEntry de in registrationInfo) targetLicense.RegistrationInfo[de.Key as string] = de.Value as string;

                // Auto-activation needs "_autoactivate" set to "true" and a working internet
                // connection. Its result does not affect the returned value.
                if (registrationInfo["_autoactivate"] == "true" && Toolbox.CheckInternetConnection(null)) {
                    var activationLimit = targetLicense.Limits.FindLimitByType(typeof(ActivationLimit), true) as ActivationLimit;
                    if (activationLimit != null && activationLimit.Servers.Count > 0) activationLimit.ActivateAtServer(context, true, null);
                }
				// An upgrade serial is applied only when registration moved to another license.
				if (targetLicense != License) {
					UpgradeLimit upgrade = FindTargetUpgrade(context, targetLicense, registrationInfo["upgradeSerialNumber"]);
					if (upgrade != null && !upgrade.Unlock(context, registrationInfo["upgradeSerialNumber"])) return ValidationResult.Canceled;
				}
				// The own registered flag is set only when no serial was needed. The change is
				// raised in both cases.
				if (!performRegistration) _isRegistered = true;
				OnChanged("IsRegistered");

                if (_followUpUrl != null) {
                    SharedToolbox.OpenUrl(Toolbox.ResolveUrl(_followUpUrl, SecureLicenseContext.CreateResolveContext(targetLicense, context)).ToString(), true);
                } 
				// When another license was unlocked, validation is retried against that license.
				return targetLicense == License ? ValidationResult.Valid : context.RetryWith(targetLicense.LicenseFile, targetLicense.LicenseId);
            }
            catch(Exception) {
                return ValidationResult.Invalid;
            }
        }

        /// <summary>Unlocks the license using registration values.</summary>
        /// <param name="context">The current <see cref="SecureLicenseContext"/>.</param>
        /// <param name="reportError">Indicates whether or not <see cref="ValidationRecord"/>s are returned with the <see cref="ValidationResult"/>.</param>
        /// <param name="registrationInfo">A <see cref="LicenseValuesDictionary"/> of values for registration.</param>
        /// <param name="completeHandler">A callback method, invoked when the activation request has completed.</param>
        /// <returns>An <see cref="AsyncValidationRequest"/> that can be used to track the request.</returns>
        /// <remarks>The supplied <paramref name="completeHandler"/> is invoked 
        /// when the request has completed.  Please be sure to read the value of 
        /// <see cref="AsyncValidationRequest.Result"/> and respond accordingly.</remarks>
        public AsyncValidationRequest RegisterAsync(SecureLicenseContext context, bool reportError, LicenseValuesDictionary registrationInfo, EventHandler completeHandler) {
            return new AsyncValidationRequest(RegisterInternal, context, reportError, new object[] { registrationInfo }, completeHandler);
        }

		public SecureLicense FindTargetLicense(SecureLicenseContext context, string serialNumber) {
			Check.NotNull(context, "context");
			Check.NotNull(serialNumber, "serialNumber");
			bool hasMultipleLicenses = false;
			foreach(SecureLicense license in License.LicenseFile.Licenses) {
				// Only other licenses that unlock by serial number and can license the current
				// type are candidates.
				if (!license.CanUnlockBySerial || license == License || !license.IsComponentAllowed(context.LicensedType.FullName)) continue;
				hasMultipleLicenses = true;
				int index;
				byte[] id;
				if (context.CheckSerialNumber(serialNumber, license.SerialNumberInfo, out index, out id)) return license;
			}
			// The invalid-serial error is reported only when at least one candidate was tried. No
			// candidate returns null silently.
			if (hasMultipleLicenses) context.ReportError("E_InvalidSerialNumber", this, serialNumber);
			return null;
		}

		public UpgradeLimit FindTargetUpgrade(SecureLicenseContext context, SecureLicense license, string serialNumber) {
			Check.NotNull(context, "context");
			Check.NotNull(license, "license");
			// A null serial means no upgrade was requested. It returns null without reporting an
			// error.
			if (serialNumber == null) return null;
			Limit[] limits = license.Limits.FindLimitsByType(typeof(UpgradeLimit), true);
			foreach(UpgradeLimit upgrade in limits) {
				int index;
				byte[] id;
				if (context.CheckSerialNumber(serialNumber, upgrade.SerialNumberInfo, out index, out id)) return upgrade;
			}
			// The error is reported only when the license unlocks by serial number and has upgrade
			// limits to match.
			if (license.CanUnlockBySerial && limits.Length > 0) context.ReportError("E_InvalidSerialNumber", license, serialNumber);
			return null;
		}
	}
    
    /// <summary>Represents a single field for user registration.</summary>
	[Serializable]
	public sealed class CustomRegistrationField : IChange
    {
		bool _isReadOnly;
        string _name;
        string _displayName;
		CustomFieldType _fieldType;
        string _customTypeName;

        public event ChangeEventHandler Changed;

        void OnChanged(ChangeEventArgs e) { if (Changed != null) Changed(this, e); }

		public CustomRegistrationField() {
		}

        public CustomRegistrationField(string name, string displayName, CustomFieldType fieldType, string customType) {
            _name = name;
            _displayName = displayName;
            _fieldType = fieldType;
            _customTypeName = customType;
        }

		/// <summary>Gets or sets the name of the regsitration field.</summary>
        public string Name { 
            get { return _name; } 
            set {
                AssertNotReadOnly();
                if (_name != value) {
                    _name = value;
                    OnChanged(new ChangeEventArgs("Name", (object) this));
                }
            }
        }

		/// <summary>Gets or sets the modifier for <see cref="Name"/> used in displayed forms and messages.</summary>
        public string DisplayName { 
            get { return _displayName; } 
            set {
                AssertNotReadOnly();
                if (_displayName != value) {
                    _displayName = value;
                    OnChanged(new ChangeEventArgs("DisplayName", (object) this));
                }
            }
        }

		/// <summary>Gets or sets the hint for validating and editing the value of the registration field.</summary>
        public CustomFieldType FieldType { 
            get { return _fieldType; } 
            set {
                AssertNotReadOnly();
                if (_fieldType != value) {
                    _fieldType = value;
                    OnChanged(new ChangeEventArgs("FieldType", (object) this));
                }
            }
        }

		/// <summary>Gets or sets the type of the value of the <see cref="CustomRegistrationField"/>.</summary>
		/// <remarks>Used the <see cref="FieldType"/> is <see cref="CustomFieldType.Custom"/>.</remarks>
        public string CustomTypeName { 
            get { return _customTypeName; } 
            set {
                AssertNotReadOnly();
                if (_customTypeName != value) {
                    _customTypeName = value;
                    OnChanged(new ChangeEventArgs("CustomTypeName", (object) this));
                }
            }
        }

		/// <summary>Returns the <see cref="DisplayName"/> and <see cref="Name"/></summary>
		/// <returns>The <see cref="DisplayName"/> and <see cref="Name"/> of the field in a human-readable format.</returns>
        public override string ToString() {
            // For display name "Company" and name "company", this gives "Company (company)".
            if (_displayName != null) return string.Format("{0} ({1})", _displayName, _name);
            if (_name != null) return _name;
            return base.ToString();
        }
        
		/// <summary>
		/// Once made read-only, every setter throws.
		/// </summary>
		void IChange.MakeReadOnly() { _isReadOnly = true; }

		void AssertNotReadOnly() { if (_isReadOnly) throw new SecureLicenseException("E_LicenseReadOnly"); }
    }
    
    /// <summary>Represents a list of <see cref="CustomRegistrationField"/>s.</summary>
	[Serializable]
	public sealed class CustomRegistrationFieldCollection : WithEventsCollection {
		/// <summary>Gets a <see cref="CustomRegistrationField"/> by the specified zero-based index.</summary>
		public CustomRegistrationField this[int index] { get { return List[index] as CustomRegistrationField; } set { List[index] = value; } }

		/// <summary>Gets a value of type <see cref="CustomRegistrationField"/> by the specified name.</summary>
		public CustomRegistrationField this[string name] { 
			get { 
				// The lookup ignores case and returns the first match. It returns null when no
				// field matches.
				foreach(CustomRegistrationField field in this) if (string.Compare(field.Name, name, true) == 0) return field;
				return null;
			} 
		}

		/// <summary>Adds a <see cref="CustomRegistrationField"/> to the end of the collection.</summary>
		public void Add(CustomRegistrationField customField) { List.Add(customField); }

		/// <summary>Inserts a <see cref="CustomRegistrationField"/> at the specified zero-based index.</summary>
		public void Insert(int index, CustomRegistrationField customField) { List.Insert(index, customField); }

		/// <summary>Removes a specified <see cref="CustomRegistrationField"/> from the collection.</summary>
		public void Remove(CustomRegistrationField customField) { List.Remove(customField); }

		/// <summary>Copies the contents of the collection to a specified one-dimensional <see cref="Array"/> starting at a specified index in that <b>Array</b>.</summary>
		public void CopyTo(CustomRegistrationField[] array, int index) { List.CopyTo(array, index); }

		/// <summary>Returns the zero-based index of a specified <see cref="CustomRegistrationField"/></summary>
		public int IndexOf(CustomRegistrationField customField) { return List.IndexOf(customField); }

		/// <summary>Returns true if this collection contains a specified <see cref="CustomRegistrationField"/>.</summary>
		public bool Contains(CustomRegistrationField customField) { return List.Contains(customField); }
    }
}
