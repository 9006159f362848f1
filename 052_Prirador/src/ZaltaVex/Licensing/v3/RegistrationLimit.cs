/*
 * Defines a license limit that asks the user to register, plus the custom form field type it
 * carries. RegistrationLimit holds the registration settings and raises change notifications
 * through the base class whenever a setter or one of its collections changes. Once the limit is
 * read-only, those setters refuse edits. Validate and GetStatus use the registered, mandatory,
 * reminder and auto-show flags to decide whether the limit passes or still needs the form.
 * WriteContent and ReadContent round-trip the settings as attributes plus Required, Custom and
 * Server child elements. Register, reached directly or through RegisterAsync, stores the entered
 * values on this license or on a serial-unlocked sibling license, and can trigger activation and
 * upgrade steps.
 */
using System;
using System.Collections;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal class RegistrationLimit : SuperFormLimit, IPurchaseLimit, IServerLimit
	{
		bool _isMandatory;
		int _reminderPeriod;
		CustomRegistrationFieldCollection _customFields;
		string _followUpUrl;
		string _privacyPolicyAddress;
		string _purchaseUrl;
		/// <summary>
		/// Server addresses. The collection is created at declaration so the constructor can hook
		/// its Changed event, and ReadContent clears and refills it.
		/// </summary>
		UriCollection _servers = new UriCollection();
		bool _canSkipServer;              
		int _serverRetries;
		string _logoResource;
		StringCollection _requiredFields;
		string _serialMask;
		bool _isRegistered;
		/// <summary>
		/// DateTime.MinValue means no reminder is scheduled. It is then left out of the XML, and in
		/// Validate it is never after context.Now, so it defers nothing.
		/// </summary>
		DateTime _nextReminder = DateTime.MinValue;
		bool _showActivationOption;
		/// <summary>
		/// Defaults to true. It is written to XML only when false, and read back as true unless the
		/// attribute is exactly "false".
		/// </summary>
		bool _autoShowForm = true;
        
		public RegistrationLimit()
		{
			// Each collection's Changed event is forwarded to the three-argument _InheritedChanged
			// tagged with its property name. Edits inside CustomFields, RequiredFields or Servers
			// are therefore reported like setter changes.
			_customFields = new CustomRegistrationFieldCollection();
			_customFields.Changed += new ChangeEventHandler(_customFields_Changed);
			_requiredFields = new StringCollection();
			_requiredFields.Changed += new ChangeEventHandler(_requiredFields_Changed);
			_servers.Changed += new ChangeEventHandler(this._InheritedChanged);
		}

		private void _InheritedChanged(object sender, ChangeEventArgs e)
		{
			this._InheritedChanged(sender, "Servers", e);
		}

		void _requiredFields_Changed(object sender, ChangeEventArgs e)
		{
			this._InheritedChanged(sender, "RequiredFields", e);
		}

		void _customFields_Changed(object sender, ChangeEventArgs e)
		{
			this._InheritedChanged(sender, "CustomFields", e);
		}

		public bool IsMandatory
		{
			get
			{
				return _isMandatory;
			}

			set
			{
				// Every setter in this class follows one pattern: refuse once read-only, then
				// store and raise _Changed only if the value actually differs. Assigning the
				// current value raises no notification.
				this.ThrowIfReadOnly();
				if (_isMandatory != value)
				{
					_isMandatory = value;
					this._Changed("IsMandatory");
				}
			}
		}

		public int ReminderPeriod
		{
			get
			{
				return _reminderPeriod;
			}
			set
			{
				this.ThrowIfReadOnly();
				// The period is a count of days, since ScheduleReminder passes it to AddDays. A
				// value of 0 means ScheduleReminder never moves NextReminder.
				ArgumentValidator.ThrowIfLess(value, 0, "ReminderPeriod");
				if (_reminderPeriod != value)
				{
					_reminderPeriod = value;
					this._Changed("ReminderPeriod");
				}
			}
		}

		public CustomRegistrationFieldCollection CustomFields
		{
			get
			{
				return _customFields;
			}
		}

		public string FollowUpUrl
		{
			get
			{
				return _followUpUrl;
			}
			set
			{
				this.ThrowIfReadOnly();
				if (_followUpUrl != value)
				{
					// The URL is checked only when it differs from the current value, and before
					// it is stored. If ValidateUrl throws, the previous value stays in place.
					ResourceValidator.ValidateUrl(value, true);
					_followUpUrl = value;
					this._Changed("FollowUpUrl");
				}
			}
		}

		public string PrivacyPolicyAddress
		{
			get
			{
				return _privacyPolicyAddress;
			}
			set
			{
				this.ThrowIfReadOnly();
				if (_privacyPolicyAddress != value)
				{
					ResourceValidator.ValidateUrl(value, true);
					_privacyPolicyAddress = value;
					this._Changed("PrivacyPolicyAddress");
				}
			}
		}

		public string PurchaseUrl
		{
			get
			{
				return _purchaseUrl;
			}
			set
			{
				this.ThrowIfReadOnly();
				if (_purchaseUrl != value)
				{
					ResourceValidator.ValidateUrl(value, true);
					_purchaseUrl = value;
					this._Changed("PurchaseUrl");
				}
			}
		}

		public UriCollection Servers
		{
			get
			{
				return _servers;
			}
		}

		public bool CanSkipServer
		{
			get
			{
				return _canSkipServer;
			}
			set
			{
				this.ThrowIfReadOnly();
				if (_canSkipServer != value)
				{
					_canSkipServer = value;
					this._Changed("CanSkipServer");
				}
			}
		}

		public int ServerRetries
		{
			get
			{
				return _serverRetries;
			}
			set
			{
				this.ThrowIfReadOnly();
				if (_serverRetries != value)
				{
					_serverRetries = value;
					this._Changed("ServerRetries");
				}
			}
		}

		public string LogoResource
		{
			get
			{
				return _logoResource;
			}
			set
			{
				this.ThrowIfReadOnly();
				if (_logoResource != value)
				{
					ResourceValidator.ValidateUrl(value, true);
					_logoResource = value;
					this._Changed("LogoResource");
				}
			}
		}

		public StringCollection RequiredFields
		{
			get
			{
				return _requiredFields;
			}
		}

		public string SerialNumberMask
		{
			get
			{
				return _serialMask;
			}
			set
			{
				this.ThrowIfReadOnly();
				if (_serialMask != value)
				{
					_serialMask = value;
					this._Changed("SerialNumberMask");
				}
			}
		}

		public bool IsRegistered
		{
			get
			{
				return _isRegistered;
			}
			set
			{
				this.ThrowIfReadOnly();
				if (_isRegistered != value)
				{
					_isRegistered = value;
					this._Changed("IsRegistered");
				}
			}
		}

		public DateTime NextReminder
		{
			get
			{
				return _nextReminder;
			}
			set
			{
				this.ThrowIfReadOnly();
				if (_nextReminder != value)
				{
					_nextReminder = value;
					this._Changed("NextReminder");
				}
			}
		}

		public bool ShowActivationOption
		{
			get
			{
				return _showActivationOption;
			}
			set
			{
				this.ThrowIfReadOnly();
				if (_showActivationOption != value)
				{
					_showActivationOption = value;
					this._Changed("ShowActivationOption");
				}
			}
		}

		public override string Description
		{
			get
			{
				return ResourceStrings.GetString("M_RegistrationLimitDescription");
			}
		}

		public override string Name
		{
			get
            {
                return "Registration";
            }
		}

		public override bool IsGui
		{
			get
			{
				// When the form shows automatically, the limit counts as GUI whatever the base
				// class reports.
				if (_autoShowForm) return true;
				return base.IsGui;
			}
		}

		public bool AutoShowForm
		{
			get 
			{
				return _autoShowForm; 
			}
			set 
			{
				this.ThrowIfReadOnly();
				if (_autoShowForm != value)
				{
					_autoShowForm = value;
					this._Changed("AutoShowForm");
				}
			}
		}

		protected internal override void MakeReadOnly()
		{
			// The custom and required field collections are frozen together with the limit itself.
			base.MakeReadOnly();
			_customFields.MakeReadOnly();
			_requiredFields.MakeReadOnly();
		}

		public override ValidationResult Validate(ValidationContext context)
		{
			// Outcome by case. A registered limit goes straight to the base check. In consumer
			// mode, an unregistered mandatory limit fails with E_NotRegistered. Otherwise an
			// optional limit defers to the base check once the form was shown or the next reminder
			// is still ahead. An unregistered mandatory limit with AutoShowForm off fails, and
			// every other case falls through to base.Validate.
			if (_isRegistered) return base.Validate(context);
			if (context.IsConsumerMode)
			{
				if (_isMandatory) return context.Fail("E_NotRegistered", this);
				return base.Validate(context);
			}
			if (!_isMandatory)
			{
				// For example, with NextReminder three days after context.Now, an optional,
				// unregistered limit passes straight to the base check.
				if (this.FormShown || _nextReminder > context.Now)
				{
					return base.Validate(context);
				}
			}
			if (!_autoShowForm)
			{
				if (_isMandatory) return context.Fail("E_NotRegistered", this);
				return base.Validate(context);
			}
			return base.Validate(context);
		}

		public override LimitStatus GetStatus(ValidationContext context)
		{
			// An unregistered limit with auto-show on reports Required. With AutoShowForm off, the
			// status comes from the base class even when unregistered.
			if (!_isRegistered && _autoShowForm) return LimitStatus.Required;
			return base.GetStatus(context);
		}

		/// <summary>
		/// Write child element for this limit type instance.
		/// </summary>
		/// <param name="w">XmlWriter pointing to position immediately inside element for this limit.</param>
		/// <param name="types">The types to write.</param>
		/// <returns>True if successful.</returns>
		protected override bool WriteContent(XmlWriter w, SaveMode types)
		{
			// isRegistered and nextReminder are runtime state, so they are written only in
			// SaveMode.Full. Each attribute is left out at its default value (false, 0, null or
			// MinValue).
			if (types == SaveMode.Full && _isRegistered)
			{
				w.WriteAttributeString("isRegistered", "true");
			}
			if (_isMandatory)
			{
				w.WriteAttributeString("isMandatory", "true");
			}
			if (_showActivationOption)
			{
				w.WriteAttributeString("showActivationOption", "true");
			}
			if (_canSkipServer)
			{
				w.WriteAttributeString("canSkipServer", "true");
			}
			if (_serverRetries > 0)
			{
				w.WriteAttributeString("serverRetries", _serverRetries.ToString());
			}
			if (!_autoShowForm)
			{
				w.WriteAttributeString("autoShowForm", "false");
			}
			if (_reminderPeriod > 0)
			{
				w.WriteAttributeString("reminderPeriod", _reminderPeriod.ToString());
			}
			if (types == SaveMode.Full && _nextReminder != DateTime.MinValue)
			{
                w.WriteAttributeString("nextReminder", ValueConverter.ToString(_nextReminder));
			}
			if (_serialMask != null)
			{
				w.WriteAttributeString("serialNumberMask", _serialMask);
			}
			if (_purchaseUrl != null)
			{
				w.WriteAttributeString("purchaseUrl", ValueConverter.ToUrlString(_purchaseUrl));
			}
			if (_followUpUrl != null)
			{
				w.WriteAttributeString("followUpUrl", ValueConverter.ToUrlString(_followUpUrl));
			}
			if (_privacyPolicyAddress != null)
			{
				w.WriteAttributeString("privacyPolicyAddress", ValueConverter.ToUrlString(_privacyPolicyAddress));
			}
			if (_logoResource != null)
			{
				w.WriteAttributeString("logoResource", ValueConverter.ToUrlString(_logoResource));
			}
			// All attributes are emitted before base.WriteContent and the child elements, because
			// XmlWriter accepts attributes only before an element's content.
			if (!base.WriteContent(w, types))
			{
				return false;
			}
			if (_requiredFields.Count > 0)
			{
				_requiredFields.WriteToXml(w, null, "Required", "field");
			}
			foreach (CustomRegistrationField customField in _customFields)
			{
				w.WriteStartElement("Custom");
				// A custom field without a name stops the write and returns false.
				if (customField.Name == null) return false;
				w.WriteAttributeString("field", customField.Name);
				if (customField.DisplayName != null)
				{
					w.WriteAttributeString("displayName", customField.DisplayName);
				}
				// The field type is stored as its integer value, and customType is written only
				// for fields of type Custom.
				w.WriteAttributeString("type", ((int)customField.FieldType).ToString());
				if (customField.CustomTypeName != null && customField.FieldType == CustomFieldType.Custom)
				{
					w.WriteAttributeString("customType", customField.CustomTypeName);
				}
				w.WriteEndElement();
			}
			foreach (string uri in _servers)
			{
				w.WriteStartElement("Server");
				w.WriteAttributeString("address", ValueConverter.ToUrlString(uri));
				w.WriteEndElement();
			}
			return true;
		}

		protected override bool ReadContent(XmlReader r)
		{
			// Every setting is reset, including those whose attribute is missing, so reading into
			// a used instance keeps nothing from its earlier state.
			_servers.Clear();
			_canSkipServer = r.GetAttribute("canSkipServer") == "true";
			string retries = r.GetAttribute("serverRetries");
			if (retries != null)
			{
				_serverRetries = ValueConverter.ToInteger(retries);
			}
			else
			{
				_serverRetries = 0;
			}
			_customFields.Clear();
			_requiredFields.Clear();
			_isMandatory = (r.GetAttribute("isMandatory") == "true");
			_autoShowForm = (r.GetAttribute("autoShowForm") != "false");
			_isRegistered = (r.GetAttribute("isRegistered") == "true");
			_serialMask = r.GetAttribute("serialNumberMask");
			_showActivationOption = (r.GetAttribute("showActivationOption") == "true");
            string strReminderPeriod = r.GetAttribute("reminderPeriod");
			if (strReminderPeriod != null)
			{
				_reminderPeriod = ValueConverter.ToInteger(strReminderPeriod);
			}
			else
			{
				_reminderPeriod = 0;
			}
			string strNextReminder = r.GetAttribute("nextReminder");
			if (strNextReminder != null)
			{
                _nextReminder = ValueConverter.ToDateTime(strNextReminder);
			}
			else
			{
				_nextReminder = DateTime.MinValue;
			}
			_purchaseUrl = ValueConverter.FromUrlString(r.GetAttribute("purchaseUrl"));
			_followUpUrl = ValueConverter.FromUrlString(r.GetAttribute("followUpUrl"));
			_privacyPolicyAddress = ValueConverter.FromUrlString(r.GetAttribute("privacyPolicyAddress"));
			_logoResource = ValueConverter.FromUrlString(r.GetAttribute("logoResource"));

			if (!base.ReadContent(r))
			{
				return false;
			}
			// An empty element has no children, so one Read moves past it and the method reports
			// success.
			if (r.IsEmptyElement)
			{
				r.Read();
				return true;
			}
			// The loop consumes child elements until the first node that is not a start element,
			// normally this limit's end tag, which it reads past before leaving. Unknown children
			// are skipped whole. Server and Custom elements get a single Read, so they are
			// expected to be empty elements.
			r.Read();
			while (!r.EOF)
			{
				if (r.IsStartElement())
				{
					switch (r.Name)
					{
						case "Server":
							string uri = r.GetAttribute("address");
							// A Server without an address, or a Custom element without field or
							// type, makes the whole read fail with false.
							if (uri == null) return false;
							_servers.Add(ValueConverter.FromUrlString(uri));
							r.Read();
							break;
						case "Custom":
							string fieldName = r.GetAttribute("field");
							if (fieldName == null)
							{
								return false;
							}
							string displayName = r.GetAttribute("displayName");
							string strType = r.GetAttribute("type");
							if (strType == null) return false;
							string customTypeName = r.GetAttribute("customType");
							_customFields.Add(new CustomRegistrationField(fieldName, displayName, (CustomFieldType)ValueConverter.ToInteger(strType), customTypeName));
							r.Read();
							break;
						case "Required":
							_requiredFields.ReadFromXml(r, null, "Required", "field", false);
							break;
						case "Limit":
							// Nested Limit elements are read as sub-limits, and their failure
							// fails the whole read.
							if (!this.ReadSubLimit(r))
							{
								return false;
							}
							break;
						default:
							r.Skip();
							break;
					}
				}
				else
				{
					r.Read();
					break;
				}
			}
			return true;
		}

		public virtual bool ScheduleReminder(ValidationContext context)
		{
			// Mandatory limits cannot be postponed. Example: ReminderPeriod 7 with context.Now at
			// noon gives a NextReminder of noon seven days later. With ReminderPeriod 0 nothing
			// changes, yet the call still returns true.
			if (_isMandatory) return false;
			if (_reminderPeriod > 0)
			{
				_nextReminder = context.Now.AddDays(_reminderPeriod);
				this._Changed("NextReminder");
			}
			return true;
		}

		public virtual bool MarkRegistered(ValidationContext context)
		{
			// A mandatory limit cannot be marked registered this way and returns false.
			if (_isMandatory) return false;
			_isRegistered = true;
			this._Changed("IsRegistered");
			return true;
		}

		public ValidationResult ValidateRegistration(ValidationContext context, bool forceForm, LicenseValuesDictionary values)
		{
			// The values are wrapped in an object array so the synchronous and asynchronous paths
			// share Register's argument layout.
			return this.Register(context, forceForm, new object[] { values });
		}

		private ValidationResult Register(ValidationContext ctxt, bool forceForm, object[] args)
		{
			try
			{
				// hadSerial becomes true when any other license in the same license file can be
				// unlocked by serial. The supplied serialNumber value must then select one of
				// those licenses, and that license, not this one, receives the registration.
				bool hadSerial = false;
				SecureLicense license = License;
				LicenseValuesDictionary values = args[0] as LicenseValuesDictionary;
				ValidationRecord fail = new ValidationRecord("E_CouldNotRegister", this);
				foreach (SecureLicense other in License.LicenseFile.Licenses)
				{
					if (other != License && other.CanUnlockBySerial)
					{
						hadSerial = true;
						break;
					}
				}
				if (hadSerial)
				{
					string serial = values["serialNumber"];
					// No matching license, or one that does not entitle this serial, cancels the
					// registration. FindSerialLicense has already recorded E_InvalidSerialNumber
					// on the context when candidates existed.
					license = this.FindSerialLicense(ctxt, serial);
					if (license == null)
					{
						return ValidationResult.Canceled;
					}
					if (!license.Entitles(ctxt, serial))
					{
						return ValidationResult.Canceled;
					}
				}
				foreach (DictionaryEntry entry in values)
				{
					// Every entered value, including control entries such as _autoactivate, is
					// copied into the chosen license's RegistrationInfo.
					license.RegistrationInfo[entry.Key as string] = entry.Value as string;
				}
				// Auto-activation runs only when requested and a connection is available. The
				// chosen license must also have an activation limit with at least one server.
				if (values["_autoactivate"] == "true" && ValueConverter.HasInternetConnection(null))
				{
					ActivationLimit limit = license.Limits.FindFirst(typeof(ActivationLimit), true) as ActivationLimit;
					if (limit != null && limit.Servers.Count > 0)
					{
						limit.ActivateOrDeactivate(ctxt, true, null);
					}
				}
				if (license != License)
				{
					//when registered with a separate license, make sure no incomplete/bad
					//upgrade limit is getting in the way
					UpgradeLimit upgradeLimit = this.FindUpgradeLimit(ctxt, license, values["upgradeSerialNumber"]);
					if (upgradeLimit != null)
					{
						if (!upgradeLimit.TrySetSerialNumber(ctxt, values["upgradeSerialNumber"]))
						{
							return ValidationResult.Canceled;
						}
					}
				}
				// The flag is set only when registering this license itself. For a serial-selected
				// license, the IsRegistered notification is still raised.
				if (!hadSerial)
				{
					_isRegistered = true;
				}
				this._Changed("IsRegistered");
				if (_followUpUrl != null)
				{
					// The follow-up URL is expanded with a context built from the chosen license
					// before it is shown.
					ResourceValidator.ShowUrl(ValueConverter.UrlEncode(_followUpUrl, ValidationContext.FromLicense(license, ctxt)).ToString(), true);
				}
				// For a serial-selected license, the result comes from ctxt.Valid with that
				// license's file and id.
				return license == License ? ValidationResult.Valid : ctxt.Valid(license.LicenseFile, license.LicenseId);
			}
			catch (Exception)
			{
			}
			// Reached only when an exception was caught above. The exception is discarded and the
			// result is Invalid.
			return ValidationResult.Invalid;
		}

		public RegistrationTask RegisterAsync(ValidationContext context, bool forceForm, LicenseValuesDictionary values, EventHandler callback)
		{
			// Register runs with the same argument layout as ValidateRegistration, and the
			// callback is handed to RegistrationTask.
			return new RegistrationTask(new LicenseValidator(this.Register), context, forceForm, new object[] { values }, callback);
		}
        
		public SecureLicense FindSerialLicense(ValidationContext context, string serialNumber)
		{
			ArgumentValidator.ThrowIfNull(context, "context");
			ArgumentValidator.ThrowIfNull(serialNumber, "serialNumber");
			// found records whether any candidate existed, meaning another serial-unlockable
			// license for the current app. An error is recorded only when a candidate existed and
			// none verified the serial; otherwise null is returned without one.
			bool found = false;
			foreach (SecureLicense other in License.LicenseFile.Licenses)
			{
				if (other.CanUnlockBySerial && other != License && other.IsForApp(context.AppID.FullName))
				{
					found = true;
					int unlockCounter;
					byte[] hash;
					if (context.VerifySerialNumber(serialNumber, other.SerialNumberInfo, out unlockCounter, out hash))
					{
						return other;
					}
				}
			}
			if (found)
			{
				context.Fail("E_InvalidSerialNumber", this, serialNumber);
			}
			return null;
		}

		public UpgradeLimit FindUpgradeLimit(ValidationContext context, SecureLicense license, string serialNumber)
		{
			ArgumentValidator.ThrowIfNull(context, "context");
			ArgumentValidator.ThrowIfNull(license, "license");
			// With no upgrade serial there is nothing to match, and no error is recorded.
			if (serialNumber == null) return null;
			Limit[] limits = license.Limits.FindAll(typeof(UpgradeLimit), true);
			foreach (UpgradeLimit limit in limits)
			{
				int unlockCounter;
				byte[] hash;
				if (context.VerifySerialNumber(serialNumber, limit.SerialNumberInfo, out unlockCounter, out hash))
				{
					return limit;
				}
			}
			// The failure is recorded only when the license is serial-unlockable and has at least
			// one upgrade limit, none of which verified the serial.
			if (license.CanUnlockBySerial && limits.Length > 0)
			{
				context.Fail("E_InvalidSerialNumber", license, serialNumber);
			}
			return null;
		}
	}

	/// <summary>
	/// A custom registration form field made of a name, an optional display name, a type and, for
	/// Custom types, a type name. It raises Modified on each actual property change and becomes
	/// read-only after IChange.Commit.
	/// </summary>
	[Serializable()]
	internal sealed class CustomRegistrationField : IChange
	{
		bool _isReadOnly;

		public event StatusHandler Modified;

		string _name;
		string _displayName;
		CustomFieldType _fieldType;
		string _customTypeName;

		private void _Changed(ChangeEventArgs e)
		{
			if (Modified != null)
			{
				Modified(this, e);
			}
		}

		public CustomRegistrationField()
		{
		}

		public CustomRegistrationField(string name, string displayName, CustomFieldType fieldType, string customTypeName)
		{
			_name = name;
			_displayName = displayName;
			_fieldType = fieldType;
			_customTypeName = customTypeName;
		}

		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				this.ThrowIfReadOnly();
				if (_name != value)
				{
					_name = value;
					this._Changed(new ChangeEventArgs("Name", this));
				}
			}
		}

		public string DisplayName
		{
			get
			{
				return _displayName;
			}
			set
			{
				this.ThrowIfReadOnly();
				if (_displayName != value)
				{
					_displayName = value;
					this._Changed(new ChangeEventArgs("DisplayName", this));
				}
			}
		}

		public CustomFieldType FieldType
		{
			get
			{
				return _fieldType;
			}
			set
			{
				this.ThrowIfReadOnly();
				if (_fieldType != value)
				{
					_fieldType = value;
					this._Changed(new ChangeEventArgs("FieldType", this));
				}
			}
		}

		public string CustomTypeName
		{
			get
			{
				return _customTypeName;
			}
			set
			{
				this.ThrowIfReadOnly();
				if (_customTypeName != value)
				{
					_customTypeName = value;
					this._Changed(new ChangeEventArgs("CustomTypeName", this));
				}
			}
		}

		public override string ToString()
		{
			// Example: DisplayName "Email Address" with Name "email" yields "Email Address
			// (email)". With no display name, the bare name is used.
			if (_displayName != null)
			{
				return String.Format("{0} ({1})", _displayName, _name);
			}
			if (_name != null)
			{
				return _name;
			}
			return base.ToString();
		}

		void IChange.Commit()
		{
			// After Commit, every setter throws E_LicenseReadOnly, and nothing in this class
			// clears the flag.
			_isReadOnly = true;
		}

		private void ThrowIfReadOnly()
		{
            if (_isReadOnly)
            {
                throw new SecureLicenseException("E_LicenseReadOnly");
            }
		}
	}
}
