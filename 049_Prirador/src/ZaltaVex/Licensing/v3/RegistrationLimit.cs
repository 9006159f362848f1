/*
 * Implements the registration requirement on a license: whether registering is mandatory, reminder
 * scheduling, server addresses, required and custom form fields and related URLs, all persisted as
 * XML attributes and child elements. Validate and Peek use the registered, mandatory and auto-show
 * flags to choose between the base limit's result, a not-registered warning or a pending result.
 * Register, or RegisterAsync on a worker, copies submitted values into a license's registration
 * info, may pick another license in the same file by serial number, and then marks the limit
 * registered. Setters check the read-only flag first and raise a property change only when the
 * value differs, and the three owned collections forward their change events as property changes.
 */
using System;
using System.Collections;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class RegistrationLimit : SuperFormLimit, IPurchaseLimit, IServerLimit
	{
		/// <summary>
		/// Server addresses, written as Server child elements and cleared at the start of
		/// ReadFromXml.
		/// </summary>
		private UriCollection _servers = new UriCollection();

		private bool _isMandatory;

		/// <summary>
		/// Days between reminders; ScheduleNextReminder adds it to the test date, and 0 means no
		/// reminder is scheduled and no attribute is written.
		/// </summary>
		private int _reminderPeriod;

		private CustomRegistrationFieldCollection _customFields;

		private string _followUpUrl;

		private string _privacyPolicyAddress;

		private string _purchaseUrl;

		private bool _canSkipServer;

		/// <summary>
		/// Written to XML only when above zero; reading an element without the attribute resets it
		/// to 0.
		/// </summary>
		private int _serverRetries;

		private string _logoResource;

		private StringCollection _requiredFields;

		private string _serialNumberMask;

		/// <summary>
		/// DateTime.MinValue means no reminder is scheduled, and that value is never written to
		/// XML.
		/// </summary>
		private DateTime _nextReminder = DateTime.MinValue;

		private bool _isRegistered;

		private bool _showActivationOption;

		/// <summary>
		/// Defaults to true, so the XML records only the false case.
		/// </summary>
		private bool _autoShowForm = true;

		public bool IsMandatory
		{
			get
			{
				return _isMandatory;
			}
			set
			{
				CheckIfReadOnly();
				if (_isMandatory == value)
				{
					return;
				}
				_isMandatory = value;
				OnPropertyChanged("IsMandatory");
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
				CheckIfReadOnly();
				ArgumentGuard.AtLeast(value, 0, "ReminderPeriod");
				if (_reminderPeriod == value)
				{
					return;
				}
				_reminderPeriod = value;
				OnPropertyChanged("ReminderPeriod");
			}
		}

		/// <summary>
		/// The live collection is returned; edits reach this limit's listeners through the handler
		/// attached in the constructor.
		/// </summary>
		public CustomRegistrationFieldCollection CustomFields => _customFields;

		public string FollowUpUrl
		{
			get
			{
				return _followUpUrl;
			}
			set
			{
				CheckIfReadOnly();
				if (!(_followUpUrl != value))
				{
					return;
				}
				// Checked only after the equality test, so re-assigning the current value skips
				// CheckUri.
				CodeCodec.CheckUri(value, true);
				_followUpUrl = value;
				OnPropertyChanged("FollowUpUrl");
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
				CheckIfReadOnly();
				if (!(_privacyPolicyAddress != value))
				{
					return;
				}
				CodeCodec.CheckUri(value, true);
				_privacyPolicyAddress = value;
				OnPropertyChanged("PrivacyPolicyAddress");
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
				CheckIfReadOnly();
				if (!(_purchaseUrl != value))
				{
					return;
				}
				CodeCodec.CheckUri(value, true);
				_purchaseUrl = value;
				OnPropertyChanged("PurchaseUrl");
			}
		}

		public UriCollection Servers => _servers;

		public bool CanSkipServer
		{
			get
			{
				return _canSkipServer;
			}
			set
			{
				CheckIfReadOnly();
				if (_canSkipServer == value)
				{
					return;
				}
				_canSkipServer = value;
				OnPropertyChanged("CanSkipServer");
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
				CheckIfReadOnly();
				if (_serverRetries == value)
				{
					return;
				}
				_serverRetries = value;
				OnPropertyChanged("ServerRetries");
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
				CheckIfReadOnly();
				if (!(_logoResource != value))
				{
					return;
				}
				CodeCodec.CheckUri(value, true);
				_logoResource = value;
				OnPropertyChanged("LogoResource");
			}
		}

		public StringCollection RequiredFields => _requiredFields;

		public string SerialNumberMask
		{
			get
			{
				return _serialNumberMask;
			}
			set
			{
				CheckIfReadOnly();
				if (!(_serialNumberMask != value))
				{
					return;
				}
				_serialNumberMask = value;
				OnPropertyChanged("SerialNumberMask");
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
				CheckIfReadOnly();
				if (_isRegistered == value)
				{
					return;
				}
				_isRegistered = value;
				OnPropertyChanged("IsRegistered");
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
				CheckIfReadOnly();
				if (!(_nextReminder != value))
				{
					return;
				}
				_nextReminder = value;
				OnPropertyChanged("NextReminder");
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
				CheckIfReadOnly();
				if (_showActivationOption == value)
				{
					return;
				}
				_showActivationOption = value;
				OnPropertyChanged("ShowActivationOption");
			}
		}

		public override string Description => ResourceStrings.GetString("M_RegistrationLimitDescription", new object[0]);

		public override string Name => "Registration";

		/// <summary>
		/// An auto-showing form always makes the limit report itself as GUI; otherwise the base
		/// decides.
		/// </summary>
		public override bool IsGui
		{
			get
			{
				if (_autoShowForm)
				{
					return true;
				}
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
				CheckIfReadOnly();
				if (_autoShowForm == value)
				{
					return;
				}
				_autoShowForm = value;
				OnPropertyChanged("AutoShowForm");
			}
		}

		public RegistrationLimit()
		{
			_customFields = new CustomRegistrationFieldCollection();
			// Re-raises each collection change as a property change tagged "CustomFields", passing
			// the original sender and args along.
			_customFields.Changed += delegate(object o, CollectionChangeArgs e)
			{
				OnPropertyChanged(o, "CustomFields", e);
			};
			_requiredFields = new StringCollection();
			_requiredFields.Changed += delegate(object o, CollectionChangeArgs e)
			{
				OnPropertyChanged(o, "RequiredFields", e);
			};
			_servers.Changed += delegate(object o, CollectionChangeArgs e)
			{
				OnPropertyChanged(o, "Servers", e);
			};
		}

		protected internal override void MakeReadOnly()
		{
			// The base is locked first, then the custom and required field collections.
			base.MakeReadOnly();
			_customFields.MakeReadOnly();
			_requiredFields.MakeReadOnly();
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			// A registered limit defers entirely to the base checks.
			if (_isRegistered)
			{
				return base.Validate(context);
			}
			// When the license check is not skipped, only a mandatory limit warns here; an
			// optional one gets the base result.
			if (!context.IsLicenseCheckSkipped)
			{
				if (_isMandatory)
				{
					return context.ReportWarning("E_NotRegistered", this, new object[0]);
				}
				return base.Validate(context);
			}
			// With the check skipped, an optional limit gets the base result while expired or
			// while its next reminder lies after the test date, e.g. a reminder ten days ahead.
			if (!_isMandatory && (base.IsExpired || _nextReminder > context.TestDate))
			{
				return base.Validate(context);
			}
			// With auto-show on, the base result is returned; Peek reports Pending for this same
			// unregistered state.
			if (_autoShowForm)
			{
				return base.Validate(context);
			}
			// Otherwise a mandatory limit warns and an optional one that is due gets the base
			// result.
			if (_isMandatory)
			{
				return context.ReportWarning("E_NotRegistered", this, new object[0]);
			}
			return base.Validate(context);
		}

		public override PeekResult Peek(SecureLicenseContext context)
		{
			// An unregistered limit with auto-show reports Pending regardless of what the base
			// would say.
			if (!_isRegistered && _autoShowForm)
			{
				return PeekResult.Pending;
			}
			return base.Peek(context);
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseSigner signing)
		{
			// isRegistered and nextReminder are written only under Full signing; other signing
			// modes leave them out.
			if (signing == LicenseSigner.Full && _isRegistered)
			{
				writer.WriteAttributeString("isRegistered", "true");
			}
			// Boolean flags are written only in their non-default state, which ReadFromXml mirrors
			// by treating a missing attribute as the default.
			if (_isMandatory)
			{
				writer.WriteAttributeString("isMandatory", "true");
			}
			if (_showActivationOption)
			{
				writer.WriteAttributeString("showActivationOption", "true");
			}
			if (_canSkipServer)
			{
				writer.WriteAttributeString("canSkipServer", "true");
			}
			if (_serverRetries > 0)
			{
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
			}
			if (!_autoShowForm)
			{
				writer.WriteAttributeString("autoShowForm", "false");
			}
			if (_reminderPeriod > 0)
			{
				writer.WriteAttributeString("reminderPeriod", _reminderPeriod.ToString());
			}
			if (signing == LicenseSigner.Full && _nextReminder != DateTime.MinValue)
			{
				writer.WriteAttributeString("nextReminder", ConfigValueParser.FormatDate(_nextReminder));
			}
			if (_serialNumberMask != null)
			{
				writer.WriteAttributeString("serialNumberMask", _serialNumberMask);
			}
			if (_purchaseUrl != null)
			{
				writer.WriteAttributeString("purchaseUrl", ConfigValueParser.EscapeValue(_purchaseUrl));
			}
			if (_followUpUrl != null)
			{
				writer.WriteAttributeString("followUpUrl", ConfigValueParser.EscapeValue(_followUpUrl));
			}
			if (_privacyPolicyAddress != null)
			{
				writer.WriteAttributeString("privacyPolicyAddress", ConfigValueParser.EscapeValue(_privacyPolicyAddress));
			}
			if (_logoResource != null)
			{
				writer.WriteAttributeString("logoResource", ConfigValueParser.EscapeValue(_logoResource));
			}
			// All attributes are emitted before the base call and all child elements after it,
			// since XmlWriter accepts attributes only before content; a false base result aborts.
			if (!base.WriteToXml(writer, signing))
			{
				return false;
			}
			if (_requiredFields.Count > 0)
			{
				_requiredFields.WriteItems(writer, null, "Required", "field");
			}
			foreach (CustomRegistrationField customField in _customFields)
			{
				writer.WriteStartElement("Custom");
				// A field without a name aborts with false after its Custom start element is
				// already open.
				if (customField.FieldName == null)
				{
					return false;
				}
				writer.WriteAttributeString("field", customField.FieldName);
				if (customField.DisplayName != null)
				{
					writer.WriteAttributeString("displayName", customField.DisplayName);
				}
				// The type is stored as its integer enum value, which ReadFromXml casts back.
				writer.WriteAttributeString("type", ((int)customField.FieldType).ToString());
				// customType is kept only for fields of type Custom.
				if (customField.CustomTypeName != null && customField.FieldType == CustomFieldType.Custom)
				{
					writer.WriteAttributeString("customType", customField.CustomTypeName);
				}
				writer.WriteEndElement();
			}
			foreach (string serverAddress in _servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", ConfigValueParser.EscapeValue(serverAddress));
				writer.WriteEndElement();
			}
			return true;
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			// Every attribute-backed field is reset from the current element, so missing
			// attributes restore defaults instead of keeping earlier values.
			UriCollection servers = _servers;
			servers.Clear();
			_canSkipServer = reader.GetAttribute("canSkipServer") == "true";
			string attribute = reader.GetAttribute("serverRetries");
			if (attribute != null)
			{
				_serverRetries = ConfigValueParser.ParseInt(attribute);
			}
			else
			{
				_serverRetries = 0;
			}
			_customFields.Clear();
			_requiredFields.Clear();
			_isMandatory = reader.GetAttribute("isMandatory") == "true";
			// Inverse test: anything other than "false", including a missing attribute, means
			// true.
			_autoShowForm = reader.GetAttribute("autoShowForm") != "false";
			_isRegistered = reader.GetAttribute("isRegistered") == "true";
			_serialNumberMask = reader.GetAttribute("serialNumberMask");
			_showActivationOption = reader.GetAttribute("showActivationOption") == "true";
			attribute = reader.GetAttribute("reminderPeriod");
			if (attribute != null)
			{
				_reminderPeriod = ConfigValueParser.ParseInt(attribute);
			}
			else
			{
				_reminderPeriod = 0;
			}
			attribute = reader.GetAttribute("nextReminder");
			if (attribute != null)
			{
				_nextReminder = ConfigValueParser.ParseDate(attribute);
			}
			else
			{
				_nextReminder = DateTime.MinValue;
			}
			_purchaseUrl = ConfigValueParser.UnescapeValue(reader.GetAttribute("purchaseUrl"));
			_followUpUrl = ConfigValueParser.UnescapeValue(reader.GetAttribute("followUpUrl"));
			_privacyPolicyAddress = ConfigValueParser.UnescapeValue(reader.GetAttribute("privacyPolicyAddress"));
			_logoResource = ConfigValueParser.UnescapeValue(reader.GetAttribute("logoResource"));
			// The base reads its own attributes before the reader moves into the children.
			if (!base.ReadFromXml(reader))
			{
				return false;
			}
			// An empty element has no children; Read moves past it and parsing ends successfully.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();
			// Children are dispatched by name and unknown ones are skipped whole; the first node
			// that is not a start element is taken as this element's end, consumed, and ends the
			// read.
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					string text = null;
					switch (reader.Name)
					{
					case "Server":
						text = reader.GetAttribute("address");
						if (text == null)
						{
							// A Server or Custom element missing a required attribute fails the
							// whole read.
							return false;
						}
						_servers.AddUri(ConfigValueParser.UnescapeValue(text));
						// Read only steps past the start tag, which matches how these children are
						// written with no content.
						reader.Read();
						continue;
					case "Custom":
					{
						string text2 = reader.GetAttribute("field");
						if (text2 == null)
						{
							return false;
						}
						string attribute2 = reader.GetAttribute("displayName");
						text = reader.GetAttribute("type");
						if (text == null)
						{
							return false;
						}
						string attribute3 = reader.GetAttribute("customType");
						_customFields.AddField(new CustomRegistrationField(text2, attribute2, (CustomFieldType)ConfigValueParser.ParseInt(text), attribute3));
						reader.Read();
						continue;
					}
					case "Required":
						// No Read follows, leaving the reader's advance to ReadItems.
						_requiredFields.ReadItems(reader, null, "Required", "field", false);
						continue;
					case "Limit":
						// Nested Limit elements go to ReadLimitElement, and a false result fails
						// the read.
						if (ReadLimitElement(reader))
						{
							continue;
						}
						return false;
					}
					reader.Skip();
				}
				else
				{
					reader.Read();
					return true;
				}
			}
			return true;
		}

		public virtual bool ScheduleNextReminder(SecureLicenseContext c)
		{
			// Mandatory limits cannot be deferred and return false.
			if (_isMandatory)
			{
				return false;
			}
			if (_reminderPeriod > 0)
			{
				// A period of 7 places the reminder seven days after the test date; a period of 0
				// leaves the date unchanged but still returns true.
				_nextReminder = c.TestDate.AddDays(_reminderPeriod);
				OnPropertyChanged("NextReminder");
			}
			return true;
		}

		public virtual bool AutoRegister(SecureLicenseContext c)
		{
			// Only an optional limit can be marked registered without user input.
			if (_isMandatory)
			{
				return false;
			}
			_isRegistered = true;
			OnPropertyChanged("IsRegistered");
			return true;
		}

		public ValidationResult Register(SecureLicenseContext context, bool showProgress, LicenseValuesDictionary values)
		{
			return RegisterCore(context, showProgress, new object[1] { values });
		}

		/// <summary>
		/// Takes its values as args[0] so the same method fits OperationDelegate for RegisterAsync;
		/// the values must be a LicenseValuesDictionary.
		/// </summary>
		private ValidationResult RegisterCore(SecureLicenseContext context, bool showProgress, object[] args)
		{
			try
			{
				// Set when any other license in the same file unlocks by serial, in which case the
				// submitted serialNumber chooses the target license.
				bool flag = false;
				SecureLicense license = License;
				LicenseValuesDictionary val = args[0] as LicenseValuesDictionary;
				foreach (SecureLicense license2 in License.SourceFile.Licenses)
				{
					if (license2 != License && license2.UnlockBySerial)
					{
						flag = true;
						break;
					}
				}
				if (flag)
				{
					string text = val["serialNumber"];
					license = FindLicenseBySerial(context, text);
					// An unmatched or rejected serial cancels the registration;
					// FindLicenseBySerial has already warned if serial-unlocked candidates
					// existed.
					if (license == null || !license.TrySetSerialNumber(context, text))
					{
						return ValidationResult.Canceled;
					}
				}
				// Every submitted value, including control keys such as _autoactivate, is copied
				// into the target license's registration info.
				foreach (DictionaryEntry entry in val)
				{
					license.RegistrationInfo[entry.Key as string] = entry.Value as string;
				}
				// Auto-activation runs only when requested, a network is available and the target
				// license has an activation limit with at least one server.
				if (val["_autoactivate"] == "true" && ConfigValueParser.IsNetworkAvailable(null))
				{
					ActivationLimit activationLimit = license.Limits.FindLimitByType(typeof(ActivationLimit), true) as ActivationLimit;
					if (activationLimit != null && activationLimit.Servers.Count > 0)
					{
						activationLimit.ActivateWithProfile(context, true, null);
					}
				}
				// The upgrade serial is checked only when a different license was selected, and
				// only if a matching upgrade limit was found.
				if (license != License)
				{
					UpgradeLimit upgradeLimit = FindUpgradeLimit(context, license, val["upgradeSerialNumber"]);
					if (upgradeLimit != null && !upgradeLimit.ValidateUpgradeSerial(context, val["upgradeSerialNumber"]))
					{
						return ValidationResult.Canceled;
					}
				}
				// When a serial chose the target, this limit is not marked registered, though the
				// change event is still raised.
				if (!flag)
				{
					_isRegistered = true;
				}
				OnPropertyChanged("IsRegistered");
				if (_followUpUrl != null)
				{
					CodeCodec.OpenUri(ConfigValueParser.BuildUrl(_followUpUrl, SecureLicenseContext.Create(license, context)).ToString(), true);
				}
				// A different target license is applied from its source file by id; otherwise
				// registration succeeds in place.
				return (license != License) ? context.ApplyLicenseFile(license.SourceFile, license.LicenseId) : ValidationResult.Valid;
			}
			catch (Exception)
			{
				// Any exception along the way becomes Invalid instead of propagating.
				return ValidationResult.Invalid;
			}
		}

		public ValidationWorker RegisterAsync(SecureLicenseContext context, bool showProgress, LicenseValuesDictionary values, EventHandler completed)
		{
			// Wraps RegisterCore for the worker with the same one-element argument array that
			// Register builds.
			OperationDelegate operation = new OperationDelegate(RegisterCore);
			return new ValidationWorker(operation, context, showProgress, new object[1] { values }, completed);
		}

		public SecureLicense FindLicenseBySerial(SecureLicenseContext context, string serialNumber)
		{
			ArgumentGuard.NotNull(context, "context");
			ArgumentGuard.NotNull(serialNumber, "serialNumber");
			bool flag = false;
			foreach (SecureLicense license in License.SourceFile.Licenses)
			{
				// Candidates are other serial-unlocked licenses that allow the context's licensed
				// type; the first whose serial pattern parses the input wins.
				if (license.UnlockBySerial && license != License && license.IsComponentAllowed(context.LicensedType.FullName))
				{
					flag = true;
					int seed;
					byte[] data;
					if (context.TryParseSerial(serialNumber, license.SerialNumber, out seed, out data))
					{
						return license;
					}
				}
			}
			// Warns only if at least one candidate was tried, so a file with no candidates returns
			// null silently.
			if (flag)
			{
				context.ReportWarning("E_InvalidSerialNumber", this, new object[1] { serialNumber });
			}
			return null;
		}

		public UpgradeLimit FindUpgradeLimit(SecureLicenseContext context, SecureLicense l, string serial)
		{
			ArgumentGuard.NotNull(context, "context");
			ArgumentGuard.NotNull(l, "license");
			// With no upgrade serial there is nothing to match.
			if (serial == null)
			{
				return null;
			}
			Limit[] array = l.Limits.FindLimitsByType(typeof(UpgradeLimit), true);
			Limit[] array2 = array;
			foreach (Limit limit in array2)
			{
				UpgradeLimit upgradeLimit = (UpgradeLimit)limit;
				int seed;
				byte[] data;
				if (context.TryParseSerial(serial, upgradeLimit.MasterSerialNumber, out seed, out data))
				{
					return upgradeLimit;
				}
			}
			// The warning is reported only for a serial-unlocked license that has at least one
			// upgrade limit.
			if (l.UnlockBySerial && array.Length > 0)
			{
				context.ReportWarning("E_InvalidSerialNumber", l, new object[1] { serial });
			}
			return null;
		}
	}
}
