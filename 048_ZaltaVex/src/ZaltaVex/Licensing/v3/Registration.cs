using System;
using System.Xml;
using System.Collections;

namespace ZaltaVex.Licensing.v3
{
	/// <summary> Specifies the settings of a License Limit that registers a user. </summary>
	[Serializable]
	internal class RegistrationLimit: SuperFormLimit, IPurchaseLimit, IServerLimit
	{
		private bool _isMandatory;
		private int _reminderPeriod;
		private CustomRegistrationFieldCollection _customFields;
		private string _followUpUrl;
		private string _privacyPolicyAddress;
		private string _purchaseUrl;
		private UriCollection _servers = new UriCollection();
		private bool _canSkipServer;
		private int _serverRetries;
		private string _logoResource;
		private DateTime _nextReminder = DateTime.MinValue;
		private StringCollection _requiredFields;
		private string _serialNumberMask;
		private bool _isRegistered;
		private bool _showActivationOption;
		private bool _autoShowForm = true;

		/// <summary>Creates and initializes a new RegistrationLimit.</summary>
		public RegistrationLimit()
		{
			_customFields = new CustomRegistrationFieldCollection();
			_customFields.Changed += new CollectionChangedHandler(OnCustomFieldsChanged);
			_requiredFields = new StringCollection();
			_requiredFields.Changed += new CollectionChangedHandler(OnRequiredFieldsChanged);
			_servers.Changed += new CollectionChangedHandler(OnServersChanged);
		}

		private void OnServersChanged(object s, CollectionChangeArgs e)
		{
			RaiseChanged(s, "Servers", e);
		}

		private void OnRequiredFieldsChanged(object s, CollectionChangeArgs e)
		{
			RaiseChanged(s, "RequiredFields", e);
		}

		private void OnCustomFieldsChanged(object s, CollectionChangeArgs e)
		{
			RaiseChanged(s, "CustomFields", e);
		}

		/// <summary>Determines whether the product must be registered before use.</summary>
		public bool IsMandatory
		{
			get
			{
				return _isMandatory;
			}
			set
			{
				BeginLicenseEdit();
				if(_isMandatory == value)
					return;
				_isMandatory = value;
				RaisePropertyChanged("IsMandatory");
			}
		}

		/// <summary>Specifies the frequency, in days, that the user will be prompted to register.</summary>
		public int ReminderPeriod
		{
			get
			{
				return _reminderPeriod;
			}
			set
			{
				BeginLicenseEdit();
				LicenseGuard.RequireAtLeast(value, 0, "ReminderPeriod");
				if(_reminderPeriod == value)
					return;
				_reminderPeriod = value;
				RaisePropertyChanged("ReminderPeriod");
			}
		}

		/// <summary>Specifies the collection of custom registration fields.</summary>
		public CustomRegistrationFieldCollection CustomFields
		{
			get {return _customFields;}
		}

		/// <summary>Specifies the base address of a Web form to display after the user registers.</summary>
		public string FollowUpUrl
		{
			get
			{
				return _followUpUrl;
			}
			set
			{
				BeginLicenseEdit();
				if(_followUpUrl == value)
					return;
				Encoder.ValidateAddress(value, true);
				_followUpUrl = value;
				RaisePropertyChanged("FollowUpUrl");
			}
		}

		/// <summary>Specifies the address of the privacy policy, which should be displayed on the registration form.</summary>
		public string PrivacyPolicyAddress
		{
			get
			{
				return _privacyPolicyAddress;
			}
			set
			{
				BeginLicenseEdit();
				if(_privacyPolicyAddress == value)
					return;
				Encoder.ValidateAddress(value, true);
				_privacyPolicyAddress = value;
				RaisePropertyChanged("PrivacyPolicyAddress");
			}
		}

		/// <summary>Specifies the base address of a Web page to display when a user indicates that 
		/// they wish to purchase the product.</summary>
		public string PurchaseUrl
		{
			get
			{
				return _purchaseUrl;
			}
			set
			{
				BeginLicenseEdit();
				if(_purchaseUrl == value)
					return;
				Encoder.ValidateAddress(value, true);
				_purchaseUrl = value;
				RaisePropertyChanged("PurchaseUrl");
			}
		}

		/// <summary>Specifies the collection of servers in which to communicate when a registration is updated.</summary>
		public UriCollection Servers
		{
			get {return _servers;}
		}

		/// <summary>Determines whether the server check may be skipped.</summary>
		public bool CanSkipServer
		{
			get
			{
				return _canSkipServer;
			}
			set
			{
				BeginLicenseEdit();
				if(_canSkipServer == value)
					return;
				_canSkipServer = value;
				RaisePropertyChanged("CanSkipServer");
			}
		}

		/// <summary>Specifies the number of times to retry, if the server fails to respond.</summary>
		public int ServerRetries
		{
			get
			{
				return _serverRetries;
			}
			set
			{
				BeginLicenseEdit();
				if(_serverRetries == value)
					return;
				_serverRetries = value;
				RaisePropertyChanged("ServerRetries");
			}
		}

		/// <summary>Specifies the path or embedded resource identifier of the logo, displayed by the registration form.</summary>
		public string LogoResource
		{
			get
			{
				return _logoResource;
			}
			set
			{
				BeginLicenseEdit();
				if(_logoResource == value)
					return;
				Encoder.ValidateAddress(value, true);
				_logoResource = value;
				RaisePropertyChanged("LogoResource");
			}
		}

		/// <summary>Specifies required fields of the registration form.</summary>
		public StringCollection RequiredFields
		{
			get {return _requiredFields;}
		}
	
		/// <summary>Specifies a character mask the serial number must conform to.</summary>
		public string SerialNumberMask
		{
			get
			{
				return _serialNumberMask;
			}
			set
			{
				BeginLicenseEdit();
				if(_serialNumberMask == value)
					return;
				_serialNumberMask = value;
				RaisePropertyChanged("SerialNumberMask");
			}
		}

		/// <summary>Specifies if the registration limit is satisfied.</summary>
		public bool IsRegistered
		{
			get
			{
				return _isRegistered;
			}
			set
			{
				BeginLicenseEdit();
				if(_isRegistered == value)
					return;
				_isRegistered = value;
				RaisePropertyChanged("IsRegistered");
			}
		}

		/// <summary>Specifies the date of the next registration prompt.</summary>
		public DateTime NextReminder
		{
			get
			{
				return _nextReminder;
			}
			set
			{
				BeginLicenseEdit();
				if(_nextReminder == value)
					return;
				_nextReminder = value;
				RaisePropertyChanged("NextReminder");
			}
		}
		
		/// <summary>Determines if an option to activate the license is displayed on the registration form.</summary>
		public bool ShowActivationOption
		{
			get
			{
				return _showActivationOption;
			}
			set
			{
				BeginLicenseEdit();
				if(_showActivationOption == value)
					return;
				_showActivationOption = value;
				RaisePropertyChanged("ShowActivationOption");
			}
		}

		/// <summary>The default ILimit description.</summary>
		public override string Description
		{
			get {return ResourceStrings.GetString("M_RegistrationLimitDescription", new object[0]);}
		}
	
		/// <summary>The default limit name.</summary>
		public override string Name
		{
			get{return  "Registration";}
		}

		/// <summary>Specifies if a user interface is available to prompt the user with this limit.</summary>
		public override bool IsGui
		{
			get
			{
				if(_autoShowForm)
					return true;
				return base.IsGui;
			}
		}

		/// <summary>Determines if the registration form is displayed automatically.</summary>
		public bool AutoShowForm
		{
			get
			{
				return _autoShowForm;
			}
			set
			{
				BeginLicenseEdit();
				if(_autoShowForm == value)
					return;
				_autoShowForm = value;
				RaisePropertyChanged("AutoShowForm");
			}
		}

		///<summary>Makes the class read-only.</summary>
		protected override internal	void MakeReadOnly()
		{
			base.MakeReadOnly();
			_customFields.MakeReadOnly();
			_requiredFields.MakeReadOnly();
		}

		/// <summary>Determines if the license limit is satisfied.</summary>
		/// <param name="context">An object that specifies the context of an operation.</param>
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			// An unregistered license only reports a warning when no license check is required and
			// registration is mandatory; when a check is required, a mandatory limit or a due
			// reminder defers to the base validation if the form is shown automatically.
			if(!_isRegistered)
			{
				if(!context.RequiresLicenseCheck)
				{
					if(_isMandatory)
						return context.ReportWarning("E_NotRegistered", this, new object[0]);
				}
				else if(_isMandatory || (!IsExpired && _nextReminder <= context.EffectiveDate))
				{
					if(_autoShowForm)
						return base.Validate(context);
					else if(_isMandatory)
						return context.ReportWarning("E_NotRegistered", this, new object[0]);
				}
				// Reached when no warning was returned: registration is not mandatory and no
				// reminder is due, or a mandatory or due reminder has the form shown
				// automatically.
				return base.Validate(context);
			}
			else
				return base.Validate(context);
		}

		/// <summary>Determines if the license limit is satisfied.</summary>
		/// <param name="context">An object that specifies the context of an operation.</param>
		public override UpdateLevel Peek(SecureLicenseContext context)
		{
			// An unregistered limit with AutoShowForm set asks the caller to show the form,
			// whatever the base limit reports.
			if(!_isRegistered && _autoShowForm)
				return UpdateLevel.IsInvalidAndShowForm;
			return base.Peek(context);
		}

		///<summary>Serializes a class to XML.</summary>
		protected override bool WriteToXml(XmlWriter writer, SerializationMode signing)
		{
			if(_isRegistered)
				writer.WriteAttributeString("isRegistered", "true");
			if(_isMandatory)
				writer.WriteAttributeString("isMandatory", "true");
			if(_showActivationOption)
				writer.WriteAttributeString("showActivationOption", "true");
			if(_canSkipServer)
				writer.WriteAttributeString("canSkipServer", "true");
			if(_serverRetries > 0)
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
			if(_autoShowForm == false)
				writer.WriteAttributeString("autoShowForm", "false");
			if(_reminderPeriod > 0)
				writer.WriteAttributeString("reminderPeriod", _reminderPeriod.ToString());
			// NextReminder is written only when the output is not signed, so a reminder that moves
			// forward on every prompt does not alter signed content.
			if(signing == SerializationMode.DoNotSign && _nextReminder != DateTime.MinValue)
				writer.WriteAttributeString("nextReminder", ConfigValues.ToXmlString(_nextReminder));
			if(_serialNumberMask != null)
				writer.WriteAttributeString("serialNumberMask", _serialNumberMask);
			if(_purchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", ConfigValues.EncodeString(_purchaseUrl));
			if(_followUpUrl != null)
				writer.WriteAttributeString("followUpUrl", ConfigValues.EncodeString(_followUpUrl));
			if(_privacyPolicyAddress != null)
				writer.WriteAttributeString("privacyPolicyAddress", ConfigValues.EncodeString(_privacyPolicyAddress));
			if(_logoResource != null)
				writer.WriteAttributeString("logoResource", ConfigValues.EncodeString(_logoResource));
			// The base attributes must follow this limit's own attributes and precede the child
			// elements, because an XmlWriter cannot add attributes after a child element has
			// started.
			if(!base.WriteToXml(writer, signing))
				return false;
			if(_requiredFields.Count > 0)
				_requiredFields.WriteToXml(writer, null, "Required", "field");
			foreach(CustomRegistrationField field in _customFields)
			{
				writer.WriteStartElement("Custom");
				// A custom field without a name stops serialization with false, leaving the
				// "Custom" element open in the writer.
				if(field.Name == null)
					return false;
				writer.WriteAttributeString("field", field.Name);
				if(field.DisplayName != null)
					writer.WriteAttributeString("displayName", field.DisplayName);
				// The field type is stored as its integer value, so reordering CustomFieldType
				// members would change how saved files are read back.
				writer.WriteAttributeString("type", ((int) field.FieldType).ToString());
				if(field.CustomTypeName != null && field.FieldType == CustomFieldType.Custom)
					writer.WriteAttributeString("customType", field.CustomTypeName);
				writer.WriteEndElement();
			}
			foreach(string uriString in _servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", ConfigValues.EncodeString(uriString));
				writer.WriteEndElement();
			}
			return true;
		}

		///<summary>Deserializes a class from XML.</summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			// Every field is reset before reading, so attributes missing from the XML fall back to
			// defaults and never keep values from an earlier read.
			_servers.Clear();
			_canSkipServer = (string) reader.GetAttribute("canSkipServer") == "true";
			string value = (string) reader.GetAttribute("serverRetries");
			if(value != null)
				_serverRetries = ConfigValues.ToInt32(value);
			else
				_serverRetries = 0;

			_customFields.Clear();
			_requiredFields.Clear();
			_isMandatory = (string) reader.GetAttribute("isMandatory") == "true";
			// AutoShowForm defaults to true, so only an explicit "false" turns it off, matching
			// WriteToXml, which writes the attribute only when it is false.
			_autoShowForm = (string)reader.GetAttribute("autoShowForm") != "false";
			_isRegistered = (string) reader.GetAttribute("isRegistered") == "true";
			_serialNumberMask = reader.GetAttribute("serialNumberMask");
			_showActivationOption = (string) reader.GetAttribute("showActivationOption") == "true";

			value = reader.GetAttribute("reminderPeriod");
			if(value != null)
				_reminderPeriod = ConfigValues.ToInt32(value);
			else
				_reminderPeriod = 0;
			value = reader.GetAttribute("nextReminder");
			if(value != null)
				_nextReminder = ConfigValues.ToDateTime(value);
			else
				_nextReminder = DateTime.MinValue;

			_purchaseUrl = ConfigValues.DecodeString(reader.GetAttribute("purchaseUrl"));
			_followUpUrl = ConfigValues.DecodeString(reader.GetAttribute("followUpUrl"));
			_privacyPolicyAddress = ConfigValues.DecodeString(reader.GetAttribute("privacyPolicyAddress"));
			_logoResource = ConfigValues.DecodeString(reader.GetAttribute("logoResource"));

			// The base class reads its attributes before the reader moves past the start element,
			// so it must be called before the child loop.
			if(!base.ReadFromXml(reader))
				return false;

			// An empty element has no children or end tag; one Read moves past it and the loop is
			// skipped.
			if(reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			else
				reader.Read();
			while (!reader.EOF)
			{
				// Children are processed until the first non-start node, which is taken as this
				// element's end tag; that tag is consumed and the loop ends.
				if (reader.IsStartElement())
				{
					string name = reader.Name;
					switch(name)
					{
						case "Server":
							value = (string) reader.GetAttribute("address");
							if(value == null)
								return false;
							_servers.Add(ConfigValues.DecodeString(value));
							// "Server" and "Custom" are expected to be empty elements, so a single
							// Read moves past each one.
							reader.Read();
							break;
						case "Custom":
							string fieldName = (string) reader.GetAttribute("field");
							if(fieldName == null)
								return false;
							string displayName = (string) reader.GetAttribute("displayName");
							value = (string) reader.GetAttribute("type");
							if(value == null)
								return false;
							string customTypeName = (string) reader.GetAttribute("customType");
							_customFields.AddField(new CustomRegistrationField(fieldName, displayName, 
								(CustomFieldType) ConfigValues.ToInt32(value), customTypeName));
							reader.Read();
							break;
						case "Required":
							_requiredFields.ReadFromXml(reader, null, "Required", "field", false);
							break;
						case "Limit":
							if(!ReadChild(reader))
								return false;
							break;
						default:
							// Unknown child elements are skipped whole, so newer files with extra
							// elements can still be read.
							reader.Skip();
							break;
					}
				}
				else
				{
					reader.Read();
					break;
				}
			}
			return true;
		}
	
		///<summary>Schedules the next reminder if a reminder period has been set.</summary>
		public virtual bool UpdateNextReminder(SecureLicenseContext context)
		{
			// A mandatory registration has no reminders; false tells the caller nothing was
			// scheduled. A zero period leaves NextReminder unchanged yet still returns true.
			if(_isMandatory)
				return false;
			int period = _reminderPeriod;
			if(period > 0)
			{
				// Example: with an effective date of 1 March and a period of 14, the next reminder
				// falls on 15 March.
				_nextReminder = context.EffectiveDate.AddDays(_reminderPeriod);
				RaisePropertyChanged("NextReminder");
			}
			return true;
		}

		///<summary>Marks the limit as registered unless registration is mandatory.</summary>
		public virtual bool MarkRegistered(SecureLicenseContext context)
		{
			// A mandatory registration cannot be satisfied by simply marking it; it must go
			// through Register.
			if(_isMandatory)
				return false;
			_isRegistered = true;
			RaisePropertyChanged("IsRegistered");
			return true;
		}
		
		/// <summary>Registers the license using the given values.</summary>
		public ValidationResult Register(SecureLicenseContext context, bool ignoreUserInput, LicenseValuesDictionary updateValues)
		{
			return ApplyRegistrationUpdate(context, ignoreUserInput, new object[] {updateValues});
		}

		/// <summary>
		/// The arguments come as an object array so the same method can serve as the
		/// ValidationCallback for RegisterAsync; args[0] holds the values dictionary.
		/// </summary>
		private ValidationResult ApplyRegistrationUpdate(SecureLicenseContext context, bool ignoreUserInput, object[] args)
		{
			try
			{
				bool hasInheritedLicenses = false;
				SecureLicense license = License;
				LicenseValuesDictionary values = args[0] as LicenseValuesDictionary;
				new ValidationRecord("E_CouldNotRegister", this, null, ErrorSeverity.Normal, new object[0]);
				// When any other license in the file inherits levels, the serial number selects
				// which license is registered, rather than always this one.
				foreach(SecureLicense other in License.LicenseFile.Licenses)
				{
					if(other != License && other.HasInheritedLevels)
					{
						hasInheritedLicenses = true;
						break;
					}
				}
				if(hasInheritedLicenses)
				{
					string serialNumber = values["serialNumber"];
					license = FindMatchingLicense(context, serialNumber);
					// A serial number that matches no license, or fails that license's own check,
					// cancels registration before any values are copied.
					if(license == null || !license.ValidateSerialNumber(context, serialNumber))
						return ValidationResult.Canceled;
				}
				// All submitted values, including control keys such as "_autoactivate", are copied
				// into the chosen license's values.
				foreach(DictionaryEntry entry in values)
					license.Values[entry.Key as string] = entry.Value as string;
				// Auto-activation is attempted only when requested and a connection is possible,
				// and only if an activation limit with at least one server exists.
				if(values["_autoactivate"] == "true" && ConfigValues.CanConnect(null))
				{
					ActivationLimit activation = license.Limits.FindLimit(typeof(ActivationLimit), true) as ActivationLimit;
					if(activation != null && activation.Servers.Count > 0)
						activation.ActivateWithProfile(context, true, null);
				}
				// An upgrade serial number is applied only when registration moved to a different
				// license; a failed upgrade cancels the whole operation.
				if(license != License)
				{
					UpgradeLimit upgrade = FindUpgradeLimit(context, license, values["upgradeSerialNumber"]);
					if(upgrade != null && !upgrade.ApplyUpgrade(context, values["upgradeSerialNumber"]))
						return ValidationResult.Canceled;
				}
				// When the serial number chose the license, this limit's own flag stays unset,
				// because the license applied below takes over.
				if(!hasInheritedLicenses)
					_isRegistered = true;
				RaisePropertyChanged("IsRegistered");
				if(_followUpUrl != null)
					Encoder.OpenAddress(ConfigValues.BuildUrl(_followUpUrl, SecureLicenseContext.CreateWithContext(license, context)).ToString(), true);
				// When another license was chosen, its file is applied through the context, and
				// that result is returned in place of Valid.
				if(license != License)
					return context.ApplyLicenseFile(license.LicenseFile, license.LicenseId);
				return ValidationResult.Valid;
			}
			catch(Exception)
			{
				return ValidationResult.Invalid;
			}
		}

		/// <summary>Registers the license asynchronously using the given values.</summary>
		public AsyncLicenseOperation RegisterAsync(SecureLicenseContext context, bool ignoreUserInput, LicenseValuesDictionary updateValues, EventHandler done)
		{
			return new AsyncLicenseOperation(new ValidationCallback(ApplyRegistrationUpdate),
				context, ignoreUserInput, new object[] {updateValues}, done);
		}

		/// <summary>Given a product serial number, finds the SecureLicense used to create it.</summary>
		public SecureLicense FindMatchingLicense(SecureLicenseContext context, string serialNumber)
		{
			LicenseGuard.RequireNotNull(context, "context");
			LicenseGuard.RequireNotNull(serialNumber, "serialNumber");
			bool hasCheckableServerLimits = false;
			foreach(SecureLicense license in License.LicenseFile.Licenses)
			{
				// Only other licenses that inherit levels and have a valid hierarchy for the
				// licensed type are candidates; the first whose serial number characters validate
				// is returned.
				if(license.HasInheritedLevels && license != License && license.HasValidHierarchy(context.LicensedType.FullName))
				{
					hasCheckableServerLimits = true;
					int checkCode;
					byte[] serialBits;
					if(context.TryValidateSerial(serialNumber, license.SerialNumberChars, out checkCode, out serialBits))
						return license;
				}
			}
			// The warning is reported only when at least one candidate was checked, so a file with
			// no candidates returns null without a warning.
			if(hasCheckableServerLimits)
				context.ReportWarning("E_InvalidSerialNumber", this, new object[] {serialNumber});
			return null;
		}

		/// <summary>Given a product serial number, finds the upgrade limit used to create it.</summary>
		public UpgradeLimit FindUpgradeLimit(SecureLicenseContext context, SecureLicense license, string upgradeSerialNumber)
		{
			LicenseGuard.RequireNotNull(context, "context");
			LicenseGuard.RequireNotNull(license, "license");
			// A missing upgrade serial number means no upgrade was requested and is not an error.
			if(upgradeSerialNumber == null)
				return null;
			Limit[] upgradeLimits = license.Limits.FindLimits(typeof(UpgradeLimit), true);
			foreach(UpgradeLimit upgradeLimit in upgradeLimits)
			{
				int checkCode;
				byte[] serialBits;
				if(context.TryValidateSerial(upgradeSerialNumber, upgradeLimit.SerialNumberChars, out checkCode, out serialBits))
					return upgradeLimit;
			}
			// For a license that inherits levels and has upgrade limits, a serial number that
			// matches none is reported; otherwise it is ignored.
			if(license.HasInheritedLevels)
			{
				if(upgradeLimits.Length == 0)
					return null;
				context.ReportWarning("E_InvalidSerialNumber", license, new object[] {upgradeSerialNumber});
			}
			return null;
		}
	}

	/// <summary>Specifies a custom field that constitutes a license limit.</summary>
	[Serializable]
	internal sealed class CustomRegistrationField: IChange
	{
		private bool _isReadOnly;
		private LicenseChangedHandler changed;
		/// <summary>Event that occurs when a registration field is changed.</summary>
		public event LicenseChangedHandler Changed
		{
			add {changed += value;}
			remove {changed -= value;}
		}
		private void OnChanged(ChangeEventArgs e)
		{
			if(changed != null)
				changed(this, e);
		}
		private string _name;
		private string _displayName;
		private CustomFieldType _fieldType;
		private string _customTypeName;

		/// <summary>Creates and initializes a new CustomRegistrationField.</summary>
		public CustomRegistrationField()
		{
		}
		/// <summary>Creates and initializes a new CustomRegistrationField.</summary>
		/// <param name="name">The web form field name.</param>
		/// <param name="displayName">The string that is displayed next to the registration field.</param>
		/// <param name="fieldType">The field type. Use Custom if you wish to specify a special type resolver.</param>
		/// <param name="customTypeName">The fully qualified type name as required by Type.GetType().</param>
		public CustomRegistrationField(string name, string displayName, CustomFieldType fieldType, string customTypeName)
		{
			_name = name;
			_displayName = displayName;
			_fieldType = fieldType;
			_customTypeName = customTypeName;		
		}

		/// <summary>Specifies the web form field name.</summary>
		public string Name
		{
			get {return _name;}
			set
			{
				VerifyLicenseWriteable();
				if(_name == value)
					return;
				_name = value;
				OnChanged(new ChangeEventArgs("Name", this));
			}
		}

		/// <summary>Specifies the string that is displayed next to the registration field.</summary>
		public string DisplayName
		{
			get {return _displayName;}
			set
			{
				VerifyLicenseWriteable();
				if(_displayName == value)
					return;
				_displayName = value;
				OnChanged(new ChangeEventArgs("DisplayName", this));
			}
		}

		/// <summary>Specifies the field type. Use Custom if you wish to specify a special type resolver.</summary>
		public CustomFieldType FieldType
		{
			get {return _fieldType;}
			set
			{
				VerifyLicenseWriteable();
				if(_fieldType == value)
					return;
				_fieldType = value;
				OnChanged(new ChangeEventArgs("FieldType", this));
			}
		}

		/// <summary>Specifies the fully qualified type name as required by Type.GetType().</summary>
		public string CustomTypeName
		{
			get {return _customTypeName;}
			set
			{
				VerifyLicenseWriteable();
				if(_customTypeName == value)
					return;
				_customTypeName = value;
				OnChanged(new ChangeEventArgs("CustomTypeName", this));
			}
		}
	
		///<summary>Returns the web form field name.</summary>
		public override string ToString()
		{
			if(_displayName != null)
				return string.Format("{0} ({1})", _displayName, _name);
			else if (_name != null)
				return _name;
			return base.ToString ();
		}

		/// <summary>
		/// Once read-only, every property setter throws SecureLicenseException.
		/// </summary>
		void IChange.MakeReadOnly() {_isReadOnly = true;}
		
		private void VerifyLicenseWriteable()
		{
			if(_isReadOnly)
				throw new SecureLicenseException("E_LicenseReadOnly");
		}
	}

	/// <summary>A collection of CustomRegistrationField.</summary>
	[Serializable]
	internal sealed class CustomRegistrationFieldCollection: WithEventsCollection
	{
		/// <summary>Creates and initializes a new CustomRegistrationFieldCollection.</summary>
		public CustomRegistrationFieldCollection()
		{}
	
		/// <summary>Gets or sets the value of an element in the collection.</summary>
		public CustomRegistrationField this[int index]
		{
			get {return List[index] as CustomRegistrationField;}
			set {List[index] = value;}
		}

		/// <summary>Gets the value of an element in the collection.</summary>
		public CustomRegistrationField this[string name]
		{
			get
			{
				foreach(CustomRegistrationField field in this)
				{
					// Field names are compared without regard to case; the first match is
					// returned, or null if none.
					if(string.Compare(field.Name, name, true) == 0)
						return field;
				}
				return null;
			}
		}

		/// <summary>Adds a CustomRegistrationField to the collection.</summary>
		/// <param name="value">The CustomRegistrationField to add</param>
		public void AddField(CustomRegistrationField value)
		{
			List.Add(value);
		}

		/// <summary>Inserts a CustomRegistrationField into the collection.</summary>
		public void InsertField(int index, CustomRegistrationField value)
		{
			List.Insert(index, value);
		}

		/// <summary>Removes a CustomRegistrationField from the collection.</summary>
		public void RemoveField(CustomRegistrationField value)
		{
			List.Remove(value);
		}

		/// <summary>Copies the collection of CustomRegistrationFields to a one-dimensional Array instance beginning at a specified index.</summary>
		public void CopyFieldsTo(CustomRegistrationField[] array, int index)
		{
			List.CopyTo(array, index);
		}

		/// <summary>Returns the index of the specified item.</summary>
		public int IndexOfField(CustomRegistrationField value)
		{
			return List.IndexOf(value);
		}

		/// <summary>Determines whether the collection contains an element.</summary>
		public bool ContainsField(CustomRegistrationField value)
		{
			return List.Contains(value);
		}
	}
}
