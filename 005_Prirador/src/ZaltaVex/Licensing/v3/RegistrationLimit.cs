/*
 * Implements a licensing limit that asks for registration. It keeps the form settings, custom and
 * required fields, servers and URLs, and during validation decides whether an unregistered license
 * fails. Setters reject changes once the limit is read-only and raise OnChanged only on a real
 * change. Changes inside the three child collections are forwarded through Send under the
 * collection's property name. WriteToXml and ReadFromXml round-trip the settings, leaving out
 * default values. RegisterLicense copies the entered values into a license, then runs optional
 * auto-activation, upgrade handling and a follow-up URL.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Collections;
	using System.Xml;

    [Serializable]
	internal class RegistrationLimit : SuperFormLimit, IPurchaseLimit, IServerLimit
	{
		private bool _isMandatory;
		private int _reminderPeriod;
		/// <summary>
		/// MinValue means no reminder is scheduled. It is also never written to XML, and in reg
		/// mode it is at or before any timestamp, which makes the reminder due at once.
		/// </summary>
		private DateTime _nextReminder = DateTime.MinValue;
		private CustomRegistrationFieldCollection _customFields;
		private string _followUpUrl;
		private string _privacyPolicyAddress;
		private string _purchaseUrl;
		private UriCollection _servers = new UriCollection();
		private bool _canSkipServer;
		private int _serverRetries;
		/// <summary>
		/// Defaults to true, which makes IsGui true and Peek return Modal while the limit is
		/// unregistered. It is written to XML only when false.
		/// </summary>
		private bool _autoShowForm = true;
		private string _logoResource;
		private StringCollection _requiredFields;
		private string _serialNumberMask;
		private bool _isRegistered;
		private bool _showActivationOption;
	
		public RegistrationLimit()
		{
			// These subscriptions relay edits inside the collections as changes to the
			// CustomFields, RequiredFields and Servers properties. _servers is created in its
			// field initializer.
			_customFields = new CustomRegistrationFieldCollection();
			_customFields.Changed += new NodeChangedHandler(this.OnCustomFieldsChanged);
			_requiredFields = new StringCollection();
			_requiredFields.Changed += new NodeChangedHandler(this.OnRequiredFieldsChanged);
			_servers.Changed += new NodeChangedHandler(this.OnServersChanged);
		}
	
		private void OnServersChanged(object sender, NodeEventArgs e)
		{
			this.Send(sender, "Servers", e);
		}
	
		private void OnRequiredFieldsChanged(object sender, NodeEventArgs e)
		{
			this.Send(sender, "RequiredFields", e);
		}
	
		private void OnCustomFieldsChanged(object sender, NodeEventArgs e)
		{
			this.Send(sender, "CustomFields", e);
		}
	
		public bool IsMandatory
		{
			get
			{
				return _isMandatory;
			}
			set
			{
				this.CheckReadOnly();
				if (_isMandatory != value)
				{
					_isMandatory = value;
					this.OnChanged("IsMandatory");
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
				this.CheckReadOnly();
				// The value is checked against a lower bound of 0. A value of 0 means
				// DeferReminder leaves NextReminder alone and WriteToXml leaves out the attribute.
				ArgumentGuard.RangeCheck(value, 0, "ReminderPeriod");
				if (_reminderPeriod != value)
				{
					_reminderPeriod = value;
					this.OnChanged("ReminderPeriod");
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
				this.CheckReadOnly();
				if (_followUpUrl != value)
				{
					// Validation runs only when the value differs and before assignment, so a
					// value rejected by CheckUri leaves the old one in place.
					EncodingHelper.CheckUri(value, true);
					_followUpUrl = value;
					this.OnChanged("FollowUpUrl");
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
				this.CheckReadOnly();
				if (_privacyPolicyAddress != value)
				{
					EncodingHelper.CheckUri(value, true);
					_privacyPolicyAddress = value;
					this.OnChanged("PrivacyPolicyAddress");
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
				this.CheckReadOnly();
				if (_purchaseUrl != value)
				{
					EncodingHelper.CheckUri(value, true);
					_purchaseUrl = value;
					this.OnChanged("PurchaseUrl");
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
				this.CheckReadOnly();
				if (_canSkipServer != value)
				{
					_canSkipServer = value;
					this.OnChanged("CanSkipServer");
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
				this.CheckReadOnly();
				if (_serverRetries != value)
				{
					_serverRetries = value;
					this.OnChanged("ServerRetries");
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
				this.CheckReadOnly();
				if (_logoResource != value)
				{
					EncodingHelper.CheckUri(value, true);
					_logoResource = value;
					this.OnChanged("LogoResource");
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
				return _serialNumberMask;
			}
			set
			{
				this.CheckReadOnly();
				if (_serialNumberMask != value)
				{
					_serialNumberMask = value;
					this.OnChanged("SerialNumberMask");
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
				this.CheckReadOnly();
				if (_isRegistered != value)
				{
					_isRegistered = value;
					this.OnChanged("IsRegistered");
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
                this.CheckReadOnly();
                if (_nextReminder != value)
                {
                    _nextReminder = value;
                    this.OnChanged("NextReminder");
                }
            }
        }

        public bool ShowActivationOption
        {
            get { return _showActivationOption; }
            set
            {
                this.CheckReadOnly();
                if (_showActivationOption != value)
                {
                    _showActivationOption = value;
                    this.OnChanged("ShowActivationOption");
                }
            }
        }

		public override string Description
		{
			get
			{
				return LicenseMessages.Format("M_RegistrationLimitDescription");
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
				// Auto-show forces GUI use whatever the base class says.
				if (_autoShowForm)
					return true;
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
				this.CheckReadOnly();
				if (_autoShowForm != value)
				{
					_autoShowForm = value;
					this.OnChanged("AutoShowForm");
				}
			}
		}
	
		protected internal override void MakeReadOnly()
		{
			// Also freezes the custom and required field collections, so their contents cannot be
			// edited once the limit is read-only.
			base.MakeReadOnly();
			_customFields.MakeReadOnly();
			_requiredFields.MakeReadOnly();
		}

		public override ValidationResult Validate(LicenseValidator context)
		{
			// The license fails here in only two cases, and in both it is unregistered and
			// mandatory: either reg mode is off, or auto-show is off. Every other path defers to
			// base.Validate. For example, a mandatory limit in reg mode with auto-show on reaches
			// base.Validate.
			if (_isRegistered)
			{
				return base.Validate(context);
			}

			if (!context.RegMode)
			{
				if (_isMandatory)
					return context.CreateResult("E_NotRegistered", this);
				return base.Validate(context);
			}

			// With auto-show off, this branch fails only for mandatory limits. Grace period and
			// due reminders do not change the result here.
			if (_isMandatory || this.IsInGracePeriod || _nextReminder <= context.Timestamp)
			{
				if (_autoShowForm)
				{
					return base.Validate(context);
				}
				else
				{
					if (_isMandatory)
						return context.CreateResult("E_NotRegistered", this);
					else 
						return base.Validate(context);
				}
			}
			return base.Validate(context);
		}
	
		public override LicenseFlags Peek(LicenseValidator context)
		{
			// An unregistered limit that auto-shows its form reports Modal without asking the base
			// class.
			if (!_isRegistered && _autoShowForm)
				return LicenseFlags.Modal;
			return base.Peek(context);
		}
	
		protected override bool WriteToXml(XmlWriter writer, SigningContext signing)
		{
			// isRegistered and nextReminder are written only in SigningContext.Writing, so any
			// other signing context leaves them out. Every attribute is written before the base
			// call and the child elements, because XmlWriter needs attributes before element
			// content.
			if (signing == SigningContext.Writing && _isRegistered)
			{
				writer.WriteAttributeString("isRegistered", "true");
			}
			if (_isMandatory)
				writer.WriteAttributeString("isMandatory", "true");
			if (_showActivationOption)
				writer.WriteAttributeString("showActivationOption", "true");
			if (_canSkipServer)
				writer.WriteAttributeString("canSkipServer", "true");
			// Defaults are left out: 0 retries, 0 reminder period, null strings and false flags.
			// ReadFromXml restores these same defaults when the attributes are missing.
			if (_serverRetries > 0)
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
			if (!_autoShowForm)
				writer.WriteAttributeString("autoShowForm", "false");
			if (_reminderPeriod > 0)
				writer.WriteAttributeString("reminderPeriod", _reminderPeriod.ToString());
			if (signing == SigningContext.Writing && _nextReminder != DateTime.MinValue)
				writer.WriteAttributeString("nextReminder", LicenseConverter.ToXmlString(_nextReminder));
			if (_serialNumberMask != null)
				writer.WriteAttributeString("serialNumberMask", _serialNumberMask);
			if (_purchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", LicenseConverter.Encode(_purchaseUrl));
			if (_followUpUrl != null)
				writer.WriteAttributeString("followUpUrl", LicenseConverter.Encode(_followUpUrl));
			if (_privacyPolicyAddress != null)
				writer.WriteAttributeString("privacyPolicyAddress", LicenseConverter.Encode(_privacyPolicyAddress));
			if (_logoResource != null)
				writer.WriteAttributeString("logoResource", LicenseConverter.Encode(_logoResource));
			if (!base.WriteToXml(writer, signing))
				return false;
			if (_requiredFields.Count > 0)
				_requiredFields.WriteXml(writer, null, "Required", "field");
			foreach (CustomRegistrationField custom in _customFields)
			{
				writer.WriteStartElement("Custom");
				// A nameless field makes the write fail, even though its Custom start element has
				// already been opened.
				if (custom.Name == null)
				{
					return false;
				}
				writer.WriteAttributeString("field", custom.Name);
				if (custom.DisplayName != null)
					writer.WriteAttributeString("displayName", custom.DisplayName);
				// The type is written as its integer value, and customType is kept only for
				// CustomList fields. For any other type the custom type name is dropped.
				writer.WriteAttributeString("type", ((int)custom.FieldType).ToString());
				if (custom.CustomTypeName != null && custom.FieldType == LicenseStatus.CustomList)
					writer.WriteAttributeString("customType", custom.CustomTypeName);
				writer.WriteEndElement();
			}
			foreach (string address in _servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", LicenseConverter.Encode(address));
				writer.WriteEndElement();
			}
			return true;
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			// Every setting is reset before reading, so an attribute missing from the XML yields
			// the default rather than a value left from earlier.
			_servers.Clear();
			_canSkipServer = reader.GetAttribute("canSkipServer") == "true";
			string tmp = reader.GetAttribute("serverRetries");
			if (tmp != null)
				_serverRetries = LicenseConverter.ParseInt(tmp);
			else
				_serverRetries = 0;
			_customFields.Clear();
			_requiredFields.Clear();
			_isMandatory = reader.GetAttribute("isMandatory") == "true";
			// Anything other than the literal "false", including a missing attribute, turns
			// auto-show on.
			_autoShowForm = reader.GetAttribute("autoShowForm") != "false";
			_isRegistered = reader.GetAttribute("isRegistered") == "true";
			_serialNumberMask = reader.GetAttribute("serialNumberMask");
			_showActivationOption = reader.GetAttribute("showActivationOption") == "true";
			tmp = reader.GetAttribute("reminderPeriod");
			if (tmp != null)
				_reminderPeriod = LicenseConverter.ParseInt(tmp);
			else
				_reminderPeriod = 0;
			tmp = reader.GetAttribute("nextReminder");
			if (tmp != null)
				_nextReminder = LicenseConverter.ParseXmlString(tmp);
			else
				_nextReminder = DateTime.MinValue;
			_purchaseUrl = LicenseConverter.Decode(reader.GetAttribute("purchaseUrl"));
			_followUpUrl = LicenseConverter.Decode(reader.GetAttribute("followUpUrl"));
			_privacyPolicyAddress = LicenseConverter.Decode(reader.GetAttribute("privacyPolicyAddress"));
			_logoResource = LicenseConverter.Decode(reader.GetAttribute("logoResource"));
			if (!base.ReadFromXml(reader))
				return false;
			
			// A self-closing element has no children. The reader is moved past it and the read
			// succeeds.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();
			

			// Server and Custom elements are consumed with a single Read. Required and Limit hand
			// the reader to helpers that move it on themselves, hence the continue. Unknown
			// elements are skipped, and the first node that is not a start element is consumed
			// before the loop ends.
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					if (reader.Name == "Server")
					{
						tmp = reader.GetAttribute("address");
						// A Server without an address, or a Custom without a field or type, makes
						// the whole read fail.
						if (tmp == null)
							return false;
						_servers.Add(LicenseConverter.Decode(tmp));
						reader.Read();
					}
					else if (reader.Name == "Custom")
					{
						string fieldName = reader.GetAttribute("field");
						if (fieldName == null)
							return false;
						string displayName = reader.GetAttribute("displayName");
						tmp = reader.GetAttribute("type");
						if (tmp == null)
							return false;
						string customType = reader.GetAttribute("customType");
						_customFields.AddField(new CustomRegistrationField(fieldName, displayName, (LicenseStatus)LicenseConverter.ParseInt(tmp), customType));
						reader.Read();
					}
					else if (reader.Name == "Required")
					{
						_requiredFields.ReadXml(reader, null, "Required", "field", false);
						continue;
					}
					else if (reader.Name == "Limit")
					{
						if (this.ReadLimitTag(reader))
							continue;
						return false;
					}
					else
					{
						reader.Skip();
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
	
		public virtual bool DeferReminder(LicenseValidator c)
		{
			// Mandatory registration cannot be put off, so the caller gets false.
			if (_isMandatory)
				return false;
			if (_reminderPeriod > 0)
			{
				// Example: with a period of 7 and context timestamp T, the next reminder becomes T
				// plus 7 days. With a period of 0 the call returns true without moving the
				// reminder or raising an event.
				_nextReminder = c.Timestamp.AddDays(_reminderPeriod);
				OnChanged("NextReminder");
			}
			return true;
		}

        public virtual bool ForceRegistered(LicenseValidator c)
        {
            if (_isMandatory)
                return false;
            // Unlike the setter, this skips the read-only check and the equality test, so the
            // change event fires even when the limit was already registered.
            _isRegistered = true;
            OnChanged("IsRegistered");
            return true;
        }

        public ValidationResult ValidateWithValues(LicenseValidator context, bool async, LicenseValuesDictionary values)
        {
            return RegisterLicense(context, async, new object[] { values });
        }

        /// <summary>
        /// Shared by the synchronous path and BeginValidateRegistration. args[0] carries the
        /// entered values, and any exception thrown inside becomes ValidationResult.Invalid.
        /// </summary>
        private ValidationResult RegisterLicense(LicenseValidator context, bool async, object[] args)
        {
            try
            {
                bool bUsesOtherSlots = false;
                SecureLicense registrationLicense = License;
                LicenseValuesDictionary values = args[0] as LicenseValuesDictionary;

                // Registration is sent to a different license when any other license in the
                // container is ready. In that case the entered serial number chooses which
                // license.
                foreach (SecureLicense lic in License.Container.Licenses)
                {
                    if ((object)lic == (object)License)
                        continue;
                    if (lic.IsReady)
                    {
                        bUsesOtherSlots = true;
                        break;
                    }
                }

                if (bUsesOtherSlots)
                {
                    string serialNumber = values["serialNumber"];
                    registrationLicense = FindLicenseBySerial(context, serialNumber);
                    // Fails with Canceled when no license accepts the serial or it cannot be
                    // added.
                    if (registrationLicense == null || !registrationLicense.AddSN(context, serialNumber))
                        return ValidationResult.Canceled;
                }
                foreach (DictionaryEntry val in values)
                {
                    // Every entered value is copied into the chosen license. A key or value that
                    // is not a string is stored as null.
                    registrationLicense.CustomValues[val.Key as string] = val.Value as string;
                }
                if (values["_autoactivate"] == "true" && LicenseConverter.IsAutoActivationAvailable(null))
                {
                    var alim = registrationLicense.Limits.Find(typeof(ActivationLimit), true) as ActivationLimit;
                    if (alim != null && alim.Servers.Count > 0)
                        alim.PerformRequest(context, true, null);
                }
                // Upgrade serials are handled only when registration went to a license other than
                // this limit's own.
                if ((object)registrationLicense != (object)License)
                {
                    var ulim = FindUpgradeLimit(context, registrationLicense, values["upgradeSerialNumber"]);
                    if (ulim != null)
                    {
                        if (!ulim.AddSN(context, values["upgradeSerialNumber"]))
                            return ValidationResult.Canceled;
                    }
                }
                // IsRegistered is set only when this limit's own license was used. The change
                // event is raised in both cases.
                if (!bUsesOtherSlots)
                {
                    _isRegistered = true;
                }
                OnChanged("IsRegistered");
                if (_followUpUrl != null)
                {
                    Uri u = LicenseConverter.MergeUri(_followUpUrl, LicenseValidator.GetCurrentSerial(registrationLicense, context));
                    EncodingHelper.Launch(u.ToString(), true);
                }
                // Registering into this limit's own license returns Valid directly. Otherwise the
                // result comes from registering the chosen license's container and identity with
                // the validator.
                return ((object)registrationLicense == (object)License ? ValidationResult.Valid : context.RegisterLicense(registrationLicense.Container, registrationLicense.Identity));
            }
            catch (Exception)
            {
                return ValidationResult.Invalid;
            }
        }
	
        public ValidationRunner BeginValidateRegistration(LicenseValidator context, bool async, LicenseValuesDictionary values, EventHandler callback)
        {
            // Wraps RegisterLicense so that ValidationRunner can run it, passing the values in the
            // same one-element array that ValidateWithValues uses.
            ValidationHandler h = new ValidationHandler(this.RegisterLicense);
            return new ValidationRunner(h, context, async, new object[] { values }, callback);
        }

		public SecureLicense FindLicenseBySerial(LicenseValidator context, string serialNumber)
		{
			ArgumentGuard.CheckNull(context, "context");
			ArgumentGuard.CheckNull(serialNumber, "serialNumber");

            bool bSnEncountered = false;
            int index;
            byte[] hash;
            foreach (SecureLicense lic in License.Container.Licenses)
            {
                // A candidate must be ready, must not be this limit's own license, and must be
                // usable by the validator's container. The first one whose serial type accepts the
                // serial is returned.
                if (lic.IsReady && (object)lic != (object)License && lic.CanUse(context.Container.FullName))
                {
                    bSnEncountered = true;
                    if (context.GetSerialType(serialNumber, lic.SerialType, out index, out hash))
                    {
                        return lic;
                    }
                }
            }

            // When candidates existed but none matched, an E_InvalidSerialNumber result is
            // created. The method still returns null, and the created result is not returned.
            if (bSnEncountered)
            {
                context.CreateResult("E_InvalidSerialNumber", this, new object[] {serialNumber});
            }
            return null;
		}
	
		public UpgradeLimit FindUpgradeLimit(LicenseValidator context, SecureLicense registrationLicense, string serial)
		{
			ArgumentGuard.CheckNull(context, "context");
			ArgumentGuard.CheckNull(registrationLicense, "license");
			// A null serial means no upgrade was requested, so the lookup is skipped.
			if (serial == null)
				return null;
			
			Limit[] limits = registrationLicense.Limits.FindAll(typeof(UpgradeLimit), true);
			foreach (Limit limit in limits)
			{
				UpgradeLimit uLimit = (UpgradeLimit)limit;
				int index;
				byte[] hash;
				// Returns the first upgrade limit whose source serial type accepts the given
				// serial.
				if (context.GetSerialType(serial, uLimit.SourceSerialType, out index, out hash))
				{
					return uLimit;
				}
			}
			
			// An invalid-serial result is created only when the license is ready and has upgrade
			// limits that all rejected the serial. The method returns null either way.
			if (registrationLicense.IsReady && limits.Length > 0)
			{
				context.CreateResult("E_InvalidSerialNumber", registrationLicense, new object[] {serial});
			}
			return null;
		}
	}
}
