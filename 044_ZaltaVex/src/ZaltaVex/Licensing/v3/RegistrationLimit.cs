/*
 * Holds a licence limit that decides during validation whether to show a registration form,
 * records whether the user registered, postponed or declined, and carries out registration either
 * locally or against a list of servers. Property setters and the three collections all report
 * edits through OnChanged or OnCollectionChanged, so any listener on the limit sees every change
 * under a property name. Validate and Peek read the registration state, and Register,
 * RegisterLater and DontRegister change it. WriteToXml and ReadFromXml persist that state as
 * attributes plus Required, Custom and Server child elements. CustomRegistrationField describes
 * one extra form field and rejects edits once made read-only, and
 * CustomRegistrationFieldCollection is its typed list.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Specialized;
using System.Xml;
using System.Runtime.CompilerServices;
using System.Text;
using System.Drawing.Design;
using System.Net;
using System.Web.Services.Protocols;
using System.Threading;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Every settable property follows one pattern: it fails once the limit is read-only, does
	/// nothing when the value is unchanged, and otherwise stores the value and raises OnChanged
	/// with the property's name, so listeners only hear real changes.
	/// </summary>
	[Serializable]
	class RegistrationLimit : SuperFormLimit, IPurchaseLimit, IServerLimit
	{
		/// <summary>
		/// _servers is built by its field initializer, which runs before this body, so it already
		/// exists when its handler is attached. The other two collections are created here before
		/// their handlers are attached.
		/// </summary>
		public RegistrationLimit()
		{
			_customFields = new CustomRegistrationFieldCollection();
			_customFields.Changed += new CollectionEventHandler(_customFields_Changed);
			_requiredFields = new StringCollection();
			_requiredFields.Changed += new CollectionEventHandler(_requiredFields_Changed);
			_servers.Changed += new CollectionEventHandler(_servers_Changed);
		}

		/// <summary>
		/// Each of the three handlers forwards a collection edit under the name of the property
		/// that exposes the collection. Listeners therefore see it as a change to Servers,
		/// RequiredFields or CustomFields.
		/// </summary>
		void _servers_Changed(object sender, CollectionEventArgs e)
		{
			OnCollectionChanged(sender, "Servers", e);
		}

		void _requiredFields_Changed(object sender, CollectionEventArgs e)
		{
			OnCollectionChanged(sender, "RequiredFields", e);
		}

		void _customFields_Changed(object sender, CollectionEventArgs e)
		{
			OnCollectionChanged(sender, "CustomFields", e);
		}

		/// <summary>
		/// When true, Validate reports E_NotRegistered instead of passing, and RegisterLater and
		/// DontRegister both refuse and return false.
		/// </summary>
		private bool _isMandatory;
		[Category("Registration")]
		[Description("If true, cancelling the registration dialog will also cancel the application, and any trial available will not be shown.")]
		public bool IsMandatory
		{
			get { return _isMandatory; }
			set
			{
				AssertNotReadOnly();
				if (_isMandatory != value)
				{
					_isMandatory = value;
					OnChanged("IsMandatory");
				}
			}
		}

		/// <summary>
		/// Zero means RegisterLater sets no reminder date. A period of 7 moves NextReminder to
		/// seven days after the context's current time.
		/// </summary>
		private int _reminderPeriod;
		[Category("Registration")]
		[Description("When not mandatory, the number of days before the user is reminded to register. This property may not apply to run-times (for example, .NET 2.0 does not support pre-emptive opening of forms from non-GUI threads).")]
		public int ReminderPeriod
		{
			get { return _reminderPeriod; }
			set
			{
				AssertNotReadOnly();
				// Negative periods are rejected before the equality check, so even an unchanged
				// negative value cannot be stored.
				Check.GreaterThanEqual(value, 0, "ReminderPeriod");
				if (_reminderPeriod != value)
				{
					_reminderPeriod = value;
					OnChanged("ReminderPeriod");
				}
			}
		}

		private CustomRegistrationFieldCollection _customFields;
		[Category("Registration")]
		[Description("Custom fields to show in the registration form. If this limit is associated with a custom form, and that form does not follow the standard registration form layout then these fields may not be accessible.")]
		public CustomRegistrationFieldCollection CustomFields
		{
			get { return _customFields; }
		}

		private string _followUpUrl;
		[Category("Registration")]
		[Description("A URL to open upon successful registration.")]
		public string FollowUpUrl
		{
			get { return _followUpUrl; }
			set
			{
				AssertNotReadOnly();
				if (_followUpUrl != value)
				{
					// The URL is checked only when it differs from the stored one, and the check
					// runs before assignment, so a rejected value leaves the old one in place.
					SharedToolbox.ValidateUrl(value, true);
					_followUpUrl = value;
					OnChanged("FollowUpUrl");
				}
			}
		}

		private string _privacyPolicyAddress;
		[Category("Registration")]
		[Description("A URL to link to from the registration. If specified, the user is required to view the link before registering.")]
		public string PrivacyPolicyAddress
		{
			get { return _privacyPolicyAddress; }
			set
			{
				AssertNotReadOnly();
				if (_privacyPolicyAddress != value)
				{
					SharedToolbox.ValidateUrl(value, true);
					_privacyPolicyAddress = value;
					OnChanged("PrivacyPolicyAddress");
				}
			}
		}

		private string _purchaseUrl;
		[Category("Registration")]
		[Description("A URL to take the user to upon a register request. This will override serial number authentication if the URL returns a valid serial number.")]
		public string PurchaseUrl
		{
			get { return _purchaseUrl; }
			set
			{
				AssertNotReadOnly();
				if (_purchaseUrl != value)
				{
					SharedToolbox.ValidateUrl(value, true);
					_purchaseUrl = value;
					OnChanged("PurchaseUrl");
				}
			}
		}

		/// <summary>
		/// Created at declaration rather than in the constructor. ReadFromXml clears it and refills
		/// it from Server elements.
		/// </summary>
		private UriCollection _servers = new UriCollection();
		[Category("Registration")]
		[Description("A list of registration servers, which will be contacted via SOAP. If more than one server is specified, they are contacted in turn with the first success being used.")]
		public UriCollection Servers
		{
			get { return _servers; }
		}

		/// <summary>
		/// Lowers the severity of per-server failure records to Low. It also lets RegisterInternal
		/// accept a final connection failure as a completed registration.
		/// </summary>
		private bool _canSkipServer;
		[Category("Registration")]
		[Description("If true, then any failure at a registration server can be skipped by the user if 'Use Internet' is selected as a registration option.")]
		public bool CanSkipServer
		{
			get { return _canSkipServer; }
			set
			{
				AssertNotReadOnly();
				if (_canSkipServer != value)
				{
					_canSkipServer = value;
					OnChanged("CanSkipServer");
				}
			}
		}

		/// <summary>
		/// Written to XML only when greater than zero, and read back as 0 when the attribute is
		/// absent.
		/// </summary>
		private int _serverRetries;
		[Category("Registration")]
		[Description("If > 0, automatically retries a registration at a server when failing with a network error.")]
		public int ServerRetries
		{
			get { return _serverRetries; }
			set
			{
				AssertNotReadOnly();
				if (_serverRetries != value)
				{
					_serverRetries = value;
					OnChanged("ServerRetries");
				}
			}
		}

		private string _logoResource;
		[Category("Registration")]
		[Description("Optional logo resource to show in the registration form. If this limit is associated with a custom form, and that form does not follow the standard registration form layout then this field may not be accessible.")]
		public string LogoResource
		{
			get { return _logoResource; }
			set
			{
				AssertNotReadOnly();
				if (_logoResource != value)
				{
					SharedToolbox.ValidateUrl(value, true);
					_logoResource = value;
					OnChanged("LogoResource");
				}
			}
		}

		private StringCollection _requiredFields;
		[Category("Registration")]
		[Description("Fields that the user will be required to fill in before registering.")]
		public StringCollection RequiredFields
		{
			get { return _requiredFields; }
		}

		private string _serialNumberMask;
		[Category("Registration")]
		[Description("An optional serial mask to display in the registration dialog.")]
		public string SerialNumberMask
		{
			get { return _serialNumberMask; }
			set
			{
				AssertNotReadOnly();
				if (_serialNumberMask != value)
				{
					_serialNumberMask = value;
					OnChanged("SerialNumberMask");
				}
			}
		}

		/// <summary>
		/// Set by a successful registration of this licence or by DontRegister. Once true, Validate
		/// goes straight to the base check and Peek no longer asks for the user.
		/// </summary>
		private bool _isRegistered;

		[Browsable(false)]
		public bool IsRegistered
		{
			get { return _isRegistered; }
			set
			{
				AssertNotReadOnly();
				if (_isRegistered != value)
				{
					_isRegistered = value;
					OnChanged("IsRegistered");
				}
			}
		}

        /// <summary>
        /// DateTime.MinValue means no reminder is pending. Validate skips the form for an optional
        /// limit while this lies after the context's current time.
        /// </summary>
        DateTime _nextReminder = DateTime.MinValue;
		[Browsable(false)]
		public DateTime NextReminder
		{
			get { return _nextReminder; }
			set
			{
				AssertNotReadOnly();
				if (_nextReminder != value)
				{
					_nextReminder = value;
					OnChanged("NextReminder");
				}
			}
		}

		private bool _showActivationOption;
		[Category("Registration")]
		[Description("If true, then an option will be shown to activate the unregistered version before registering.")]
		public bool ShowActivationOption
		{
			get { return _showActivationOption; }
			set
			{
				AssertNotReadOnly();
				if (_showActivationOption != value)
				{
					_showActivationOption = value;
					OnChanged("ShowActivationOption");
				}
			}
		}

		/// <summary>
		/// Defaults to true. It is written to XML only when false, and ReadFromXml treats any value
		/// other than "false", including a missing attribute, as true.
		/// </summary>
		private bool _autoShowForm = true;
		[Category("Registration")]
		[Description("If true, the registration form will be automatically shown when the limit needs them.")]
		public bool AutoShowForm
		{
			get { return _autoShowForm; }
			set
			{
				AssertNotReadOnly();
				if (_autoShowForm != value)
				{
					_autoShowForm = value;
					OnChanged("AutoShowForm");
				}
			}
		}

		public override string Description { get { return SR.GetString("M_RegistrationLimitDescription"); } }

		public override string Name { get { return "Registration"; } }

		/// <summary>
		/// An auto-shown form makes the limit a GUI limit regardless of what the base reports.
		/// </summary>
		public override bool IsGui { get { return _autoShowForm ? true : base.IsGui; } }

		/// <summary>
		/// The base state is frozen first, then the two collections built in the constructor, so
		/// later edits to them fail as well.
		/// </summary>
		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly();
			_customFields.MakeReadOnly();
			_requiredFields.MakeReadOnly();
		}

		/// <summary>
		/// The checks run in a fixed order, and the first one that applies decides the result.
		/// Registered limits pass to the base. When no form can be shown, only optional limits
		/// pass. Optional limits also pass once the form has been shown or while a reminder is
		/// pending. With auto-show off, mandatory limits fail without a form. Otherwise the form is
		/// shown.
		/// </summary>
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (_isRegistered) return base.Validate(context);

			if (!context.CanShowWindowsForm)
			{
				if (_isMandatory)
					return context.ReportError("E_NotRegistered", this);
				else
					return base.Validate(context);
			}

			// For example, with NextReminder on day 10 and the current time on day 8, an optional
			// limit passes to the base without showing the form.
			if (!_isMandatory && (FormShown || _nextReminder > context.CurrentDateAndTime))
				return base.Validate(context);

			if (!_autoShowForm)
				return _isMandatory ? context.ReportError("E_NotRegistered", this) : base.Validate(context);

			// Only a Retry result changes the outcome here. Every other form result falls through
			// to the mandatory check below.
			FormResult result = ShowRegistrationForm(context);

			switch (result)
			{
				case FormResult.Retry:
					return ValidationResult.Retry;
			}
			
			if (_isMandatory)
				return context.ReportError("E_NotRegistered", this);
			else
				return base.Validate(context);
		}

		/// <summary>
		/// Reports that user interaction is needed exactly when Validate could reach the form path
		/// on its own. That is when the limit is unregistered and auto-show is on.
		/// </summary>
		public override PeekResult Peek(SecureLicenseContext context)
		{
			if (!_isRegistered && _autoShowForm)
				return PeekResult.NeedsUser;
			else
				return base.Peek(context);
		}

		/// <summary>
		/// Attributes are written only when they differ from the defaults that ReadFromXml assumes
		/// for missing ones. All attributes come before base.WriteToXml and any child element,
		/// because an XmlWriter cannot add attributes to an element once content has been written
		/// into it.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, ZaltaVex.Licensing.v3.LicenseSaveType signing)
		{
			// isRegistered and nextReminder are omitted for any save type other than Normal, so
			// those outputs carry only configuration.
			if (signing == LicenseSaveType.Normal && _isRegistered)
				writer.WriteAttributeString("isRegistered", "true");
			if (_isMandatory)
				writer.WriteAttributeString("isMandatory", "true");
			if (_showActivationOption)
				writer.WriteAttributeString("showActivationOption", "true");
			if(_canSkipServer)
				writer.WriteAttributeString("canSkipServer", "true");
			if (_serverRetries > 0)
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
			if (!_autoShowForm)
				writer.WriteAttributeString("autoShowForm", "false");
			if(_reminderPeriod > 0)
				writer.WriteAttributeString("reminderPeriod", _reminderPeriod.ToString());
			if (signing == LicenseSaveType.Normal && _nextReminder != DateTime.MinValue)
				writer.WriteAttributeString("nextReminder", Toolbox.FormatSortableDate(_nextReminder));
			if (_serialNumberMask != null)
				writer.WriteAttributeString("serialNumberMask", _serialNumberMask);
			if (_purchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", Toolbox.XmlEncode(_purchaseUrl));
			if (_followUpUrl != null)
				writer.WriteAttributeString("followUpUrl", Toolbox.XmlEncode(_followUpUrl));
			if (_privacyPolicyAddress != null)
				writer.WriteAttributeString("privacyPolicyAddress", Toolbox.XmlEncode(_privacyPolicyAddress));
			if (_logoResource != null)
				writer.WriteAttributeString("logoResource", Toolbox.XmlEncode(_logoResource));
			// A false result from the base stops the write and is passed up to the caller.
			if (!base.WriteToXml(writer, signing))
				return false;

			if (_requiredFields.Count > 0)
				_requiredFields.WriteToXml(writer, null, "Required", "field");

			// FieldType is stored as its integer value. customType is kept only for the Custom
			// type, so a name set on any other type is dropped on save.
			foreach (CustomRegistrationField field in this._customFields)
			{
				writer.WriteStartElement("Custom");
				if (field.Name == null) return false;
				writer.WriteAttributeString("field", field.Name);
				if (field.DisplayName != null)
					writer.WriteAttributeString("displayName", field.DisplayName);
				writer.WriteAttributeString("type", ((int)field.FieldType).ToString());
				if (field.CustomTypeName != null && field.FieldType == CustomFieldType.Custom)
					writer.WriteAttributeString("customType", field.CustomTypeName);
				writer.WriteEndElement();
			}

			foreach (string server in this._servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", Toolbox.XmlEncode(server));
				writer.WriteEndElement();
			}

			return true;
		}

		/// <summary>
		/// Every field and collection is reset before reading, so an absent attribute restores the
		/// default rather than keeping the previous value. Own attributes are read before the base,
		/// and child elements after it.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			this._servers.Clear();
			_canSkipServer = reader.GetAttribute("canSkipServer") == "true";
			string val = reader.GetAttribute("serverRetries");
			if (val != null)
				_serverRetries = Toolbox.FastParseInt32(val);
			else
				_serverRetries = 0;
			_customFields.Clear();
			_requiredFields.Clear();
			_isMandatory = reader.GetAttribute("isMandatory") == "true";
			_autoShowForm = reader.GetAttribute("autoShowForm") != "false";
			_isRegistered = reader.GetAttribute("isRegistered") == "true";
			_serialNumberMask = reader.GetAttribute("serialNumberMask");
			_showActivationOption = reader.GetAttribute("showActivationOption") == "true";
			val = reader.GetAttribute("reminderPeriod");
			if (val != null)
				_reminderPeriod = Toolbox.FastParseInt32(val);
			else
				_reminderPeriod = 0;
			val = reader.GetAttribute("nextReminder");
			if (val != null)
				_nextReminder = Toolbox.FastParseSortableDate(val);
			else
				_nextReminder = DateTime.MinValue;
			_purchaseUrl = Toolbox.XmlDecode(reader.GetAttribute("purchaseUrl"));
			_followUpUrl = Toolbox.XmlDecode(reader.GetAttribute("followUpUrl"));
			_privacyPolicyAddress = Toolbox.XmlDecode(reader.GetAttribute("privacyPolicyAddress"));
			_logoResource = Toolbox.XmlDecode(reader.GetAttribute("logoResource"));

			if (!base.ReadFromXml(reader))
				return false;

			// A self-closing element has no children. Reading past it leaves the reader on the
			// next node for the caller.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();
			// Known child elements are handled by name, and unknown ones are skipped together with
			// their subtree. The first node that is not a start element, normally this element's
			// end tag, is consumed and ends the loop.
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						// A Server without an address fails the whole read, and so does a Custom
						// element without a field or type. Entries added earlier in the loop stay
						// in the collections.
						case "Server":
							val = reader.GetAttribute("address");
							if (val == null) return false;
							_servers.Add(Toolbox.XmlDecode(val));
							reader.Read();
							break;
						case "Custom":
							string field = reader.GetAttribute("field");
							if (field == null) return false;
							string displayName = reader.GetAttribute("displayName");
							val = reader.GetAttribute("type");
							if (val == null) return false;
							string typeName = reader.GetAttribute("customType");
							this._customFields.Add(new CustomRegistrationField(field, displayName, (CustomFieldType)Toolbox.FastParseInt32(val), typeName));
							reader.Read();
							break;
						case "Required":
							// Required is handed to the collection's own reader, which is expected
							// to leave the reader after that element.
							_requiredFields.ReadFromXml(reader, null, "Required", "field", false);
							break;
						case "Limit":
							if (!ReadChildLimit(reader))
								return false;
							break;
						default:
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

		/// <summary>
		/// The page id "DEFAULT" is the one for which CreatePanel supplies the built-in
		/// RegistrationPanel. After a success the form counts as shown. After any other result it
		/// counts as shown only for an optional limit, so a mandatory one is offered again on the
		/// next Validate.
		/// </summary>
		public FormResult ShowRegistrationForm(SecureLicenseContext context)
		{
			FormResult result = ShowForm(context, "DEFAULT");

			switch (result)
			{
				case FormResult.Success:
					FormShown = true;
					break;
				default:
					if (!_isMandatory) FormShown = true;
					break;
			}
			return result;
		}

		/// <summary>
		/// Postpones registration for an optional limit. With a period of 0 it returns true but
		/// leaves NextReminder unchanged, and the field is written directly with the change raised
		/// here.
		/// </summary>
		public virtual bool RegisterLater(SecureLicenseContext context)
		{
			if (_isMandatory)
				return false;

			if (_reminderPeriod > 0)
			{
				_nextReminder = context.CurrentDateAndTime.AddDays(_reminderPeriod);
				OnChanged("NextReminder");
			}
			return true;
		}

		/// <summary>
		/// Declining is recorded as registered, which stops Validate and Peek from asking again. A
		/// mandatory limit cannot be declined.
		/// </summary>
		public virtual bool DontRegister(SecureLicenseContext context)
		{
			if (_isMandatory)
				return false;

			_isRegistered = true;
			OnChanged("IsRegistered");
			return true;
		}

		/// <summary>
		/// Packing the dictionary into an object array gives the synchronous and asynchronous paths
		/// the same RegisterInternal signature.
		/// </summary>
		public ValidationResult Register(SecureLicenseContext context, bool reportError, LicenseValuesDictionary registrationInfo)
		{
			return RegisterInternal(context, reportError, new object[] { registrationInfo });
		}

		/// <summary>
		/// Works out which licence to register, copies the user's entries into it, then either
		/// completes locally when no servers are listed or tries each server in order. Results:
		/// Valid when this licence is done, RetryWith when another licence in the file was
		/// unlocked, Retry when a server asks for it, Canceled when a serial or upgrade unlock
		/// fails, and Invalid otherwise.
		/// </summary>
		private ValidationResult RegisterInternal(SecureLicenseContext context, bool reportError, object[] args)
		{
			try
			{
				bool useSerial = false;
				SecureLicense license = this.License;
				Limit limit = this;
				LicenseValuesDictionary registrationInfo = args[0] as LicenseValuesDictionary;

				ValidationRecord rootRecord = new ValidationRecord("E_CouldNotRegister", this, null, ErrorSeverity.Normal);

				// A serial number is needed as soon as any other licence in the same file can be
				// unlocked by serial. In that case the server call gets a null limit and the
				// target licence is the one the serial unlocks.
				foreach (SecureLicense other in License.LicenseFile.Licenses)
				{
					if (other != this.License && other.CanUnlockBySerial)
					{
						useSerial = true;
						break;
					}
				}

				if (useSerial)
				{
					limit = null;

					string serial = registrationInfo["serialNumber"];
					license = FindTargetLicense(context, serial);
					// No licence matching the serial, or a failed unlock, cancels the registration
					// before anything is copied or sent.
					if ((license == null) || !license.TryUnlockBySerial(context, serial))
						return ValidationResult.Canceled;
				}

				// Entries are copied before any server is contacted. Keys already present in the
				// target's RegistrationInfo are overwritten.
				foreach (DictionaryEntry entry in registrationInfo)
					license.RegistrationInfo[entry.Key as string] = entry.Value as string;

				if (_servers.Count == 0)
				{
					// Activation is attempted only when "_autoactivate" is "true" and an Internet
					// connection is found. Its outcome does not affect the registration result.
					if (registrationInfo["_autoactivate"] == "true" && Toolbox.CheckInternetConnection(null))
					{
						ActivationLimit activation = license.Limits.FindLimitByType(typeof(ActivationLimit), true) as ActivationLimit;

						if (activation != null && activation.Servers.Count > 0)
						{
							activation.ActivateAtServer(context, true, null);
						}
					}

					if (license != this.License)
					{
						// When the target is another licence, an upgrade serial may also have to
						// unlock one of that licence's UpgradeLimits. If it does not, the
						// registration is canceled.
						UpgradeLimit upgradeLimit = FindTargetUpgrade(context, license, registrationInfo["upgradeSerialNumber"]);
						if (upgradeLimit != null && !upgradeLimit.Unlock(context, registrationInfo["upgradeSerialNumber"]))
							return ValidationResult.Canceled;
					}

					// The flag on this limit is set only when this licence itself was the target.
					// The change is raised in both cases.
					if (!useSerial)
						_isRegistered = true;
					OnChanged("IsRegistered");
					if (_followUpUrl != null)
						SharedToolbox.OpenUrl(Toolbox.ResolveUrl(_followUpUrl, SecureLicenseContext.CreateResolveContext(license, context)).ToString(), true);
					// When another licence was unlocked, the validation is retried against that
					// licence in its file.
					return (license == this.License) ? ValidationResult.Valid : context.RetryWith(license.LicenseFile, license.LicenseId);
				}

				ServerResult result = null;
				// Servers are tried in list order. A Retry result ends the whole attempt at once,
				// and the first success repeats the completion steps of the local path. Each
				// failure adds a sub-record whose severity depends on CanSkipServer.
				foreach (string server in this._servers)
				{
					result = context.CallServer("REGISTER", server, limit, license, null, false);

					if (result.Retry)
						return ValidationResult.Retry;
					if (result.Success)
					{
						if (registrationInfo["_autoactivate"] == "true" && Toolbox.CheckInternetConnection(null))
						{
							ActivationLimit activation = license.Limits.FindLimitByType(typeof(ActivationLimit), true) as ActivationLimit;

							if (activation != null && activation.Servers.Count > 0)
							{
								activation.ActivateAtServer(context, true, null);
							}
						}

						if (license != this.License)
						{
							UpgradeLimit upgradeLimit = FindTargetUpgrade(context, license, registrationInfo["upgradeSerialNumber"]);
							if (upgradeLimit != null && !upgradeLimit.Unlock(context, registrationInfo["upgradeSerialNumber"]))
								return ValidationResult.Canceled;
						}

						if (!useSerial)
							_isRegistered = true;
						OnChanged("IsRegistered");
						if (_followUpUrl != null)
							SharedToolbox.OpenUrl(Toolbox.ResolveUrl(_followUpUrl, SecureLicenseContext.CreateResolveContext(license, context)).ToString(), true);
						return (license == this.License) ? ValidationResult.Valid : context.RetryWith(license.LicenseFile, license.LicenseId);
					}

					rootRecord.SubRecords.Add("E_CouldNotRegisterWithServer", this, result.Exception, _canSkipServer ? ErrorSeverity.Low : ErrorSeverity.High);
				}
				// Reached only after every server failed. The collected records are reported only
				// when the caller asked for it.
				if (reportError)
					context.ReportError(rootRecord);

				// Only the last server's exception is examined. For example, if the first server
				// returns a SOAP fault and the second is unreachable, the inner WebException
				// counts as a connection error. With CanSkipServer set, the method then returns as
				// if registered, without setting the registered flag.
				bool isConnError = false;
				bool isSoapException = false;
				if (result != null && result.Exception != null)
				{
					if (result.Exception.InnerException is WebException) isConnError = true;
					if (result.Exception.InnerException is SoapException) isSoapException = true;
				}
				if (isConnError && !isSoapException)
				{
					if (_canSkipServer)
					{
						if (_followUpUrl != null)
							SharedToolbox.OpenUrl(Toolbox.ResolveUrl(_followUpUrl, context).ToString(), true);
						return (license == this.License) ? ValidationResult.Valid : context.RetryWith(license.LicenseFile, license.LicenseId);
					}
				}

				return ValidationResult.Invalid;
			}
			catch (ThreadAbortException)
			{
				_isMandatory = false;
				return ValidationResult.Canceled;
			}
		}

		/// <summary>
		/// Runs the same RegisterInternal through an AsyncValidationRequest, which receives the
		/// packed arguments and the completion handler.
		/// </summary>
		public AsyncValidationRequest RegisterAsync(SecureLicenseContext context, bool reportError, LicenseValuesDictionary registrationInfo, EventHandler completeHandler)
		{
			return new AsyncValidationRequest(RegisterInternal, context, reportError, new object[] { registrationInfo }, completeHandler);
		}

		/// <summary>
		/// Scans the other licences in this licence's file that can be unlocked by serial and allow
		/// the context's licensed type. It returns the first one whose serial information accepts
		/// the number, and the quantity and code outputs are ignored. An invalid serial is reported
		/// only when at least one candidate existed. With no candidates it returns null silently.
		/// </summary>
		public SecureLicense FindTargetLicense(SecureLicenseContext context, string serialNumber)
		{
			Check.NotNull(context, "context");
			Check.NotNull(serialNumber, "serialNumber");

			bool possible = false;
			foreach (SecureLicense other in License.LicenseFile.Licenses)
			{
				if (other.CanUnlockBySerial && other != License && other.IsComponentAllowed(context.LicensedType.FullName))
				{
					possible = true;

					int quantity; byte[] code;
					if (context.CheckSerialNumber(serialNumber, other.SerialNumberInfo, out quantity, out code))
						return other;
				}
			}

			if (possible)
				context.ReportError("E_InvalidSerialNumber", this, serialNumber);
			return null;
		}

		/// <summary>
		/// A null serial means no upgrade was requested and returns null without an error.
		/// Otherwise the first UpgradeLimit whose serial information accepts the number is
		/// returned. An error is reported only when the licence can unlock by serial and has at
		/// least one UpgradeLimit.
		/// </summary>
		public UpgradeLimit FindTargetUpgrade(SecureLicenseContext context, SecureLicense license, string serialNumber)
		{
			Check.NotNull(context, "context");
			Check.NotNull(license, "license");

			if (serialNumber == null) return null;
			Limit[] others = license.Limits.FindLimitsByType(typeof(UpgradeLimit), true);
			UpgradeLimit other;
			foreach (Limit limit in others)
			{
				other = (UpgradeLimit)limit;

				int quantity; byte[] code;
				if (context.CheckSerialNumber(serialNumber, other.SerialNumberInfo, out quantity, out code))
					return other;
			}

			if (license.CanUnlockBySerial && others.Length > 0)
				context.ReportError("E_InvalidSerialNumber", license, serialNumber);
			return null;
		}

		/// <summary>
		/// The built-in panel is used only for the default page when no custom form is set. Every
		/// other combination is left to the base.
		/// </summary>
		internal override SuperFormPanel CreatePanel(string pageId, SecureLicenseContext context)
		{
			if(CustomForm == null && pageId == "DEFAULT")
				return new RegistrationPanel(this);
			else
				return base.CreatePanel(pageId, context);
		}
	}

	/// <summary>
	/// Describes one extra field for the registration form. The event field is NonSerialized, so
	/// subscribers are not serialized with the field. The parameterised constructor sets values
	/// without the read-only check and raises no events, which lets ReadFromXml build fields
	/// directly.
	/// </summary>
	[Serializable]
	sealed class CustomRegistrationField : IChange
	{
		[NonSerialized]
		private ChangeEventHandler _changed;
		public event ChangeEventHandler Changed
		{
			// Synchronized accessors lock on the instance, so concurrent subscribe and unsubscribe
			// calls do not lose handlers.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _changed += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _changed -= value; }
		}
		/// <summary>
		/// Does nothing when there are no subscribers.
		/// </summary>
		private void OnChanged(ChangeEventArgs e)
		{
			if (_changed != null)
				_changed(this, e);
		}

		public CustomRegistrationField() { }
		public CustomRegistrationField(string name, string displayName, CustomFieldType fieldType, string customType)
		{
			_name = name;
			_displayName = displayName;
			_fieldType = fieldType;
			_customTypeName = customType;
		}

		private string _name;
		[Category("Registration")]
		[Description("The name of the field. This name is used when retrieving or modifying the Entries of the RegistrationRecordSet object from the ZaltaVex license file at runtime.")]
		public string Name
		{
			get { return _name; }
			set
			{
				AssertNotReadOnly();
				if (_name != value)
				{
					_name = value;
					OnChanged(new ChangeEventArgs("Name", this));
				}
			}
		}

		private string _displayName;
		[Category("Registration")]
		[Description("The display name of the field in the default registration form. If an application uses a custom registration form this property may not apply.")]
		public string DisplayName
		{
			get { return _displayName; }
			set
			{
				AssertNotReadOnly();
				if (_displayName != value)
				{
					_displayName = value;
					OnChanged(new ChangeEventArgs("DisplayName", this));
				}
			}
		}

		private CustomFieldType _fieldType;
		[Category("Registration")]
		[Description("The type of input field in the default registration form. If an application uses a custom registration form this property may not apply.")]
		[DefaultValue(CustomFieldType.Text)]
		public CustomFieldType FieldType
		{
			get { return _fieldType; }
			set
			{
				AssertNotReadOnly();
				if (_fieldType != value)
				{
					_fieldType = value;
					OnChanged(new ChangeEventArgs("FieldType", this));
				}
			}
		}

		private string _customTypeName;
		[Category("Registration")]
		[Description("The custom type to use for the input field in the registration form. This property is only used when FieldType is set to Custom. If an application uses a custom registration form this property may not apply.")]
		public string CustomTypeName
		{
			get { return _customTypeName; }
			set
			{
				AssertNotReadOnly();
				if (_customTypeName != value)
				{
					_customTypeName = value;
					OnChanged(new ChangeEventArgs("CustomTypeName", this));
				}
			}
		}

		/// <summary>
		/// For example, DisplayName "Company" with Name "company" gives "Company (company)".
		/// Without a display name only the name is shown, and with neither the type name is
		/// returned.
		/// </summary>
		public override string ToString()
		{
			if (_displayName != null)
				return string.Format("{0} ({1})", _displayName, _name);
			else if (_name != null)
				return _name;
			else
				return base.ToString();
		}

		/// <summary>
		/// Once set there is no way back. Every later setter call throws E_LicenseReadOnly.
		/// </summary>
		bool _isReadOnly;
		void IChange.MakeReadOnly()
		{
			_isReadOnly = true;
		}

		private void AssertNotReadOnly()
		{
			if (_isReadOnly) throw new SecureLicenseException("E_LicenseReadOnly");
		}
	}

	/// <summary>
	/// Typed wrapper over the base collection's List, so edits made through it reach the base
	/// collection.
	/// </summary>
	[Serializable]
	sealed class CustomRegistrationFieldCollection : WithEventsCollection
	{
		public CustomRegistrationFieldCollection()
		{
		}

		/// <summary>
		/// Hides the base indexer. The as cast turns an entry that is not a CustomRegistrationField
		/// into null.
		/// </summary>
		public new CustomRegistrationField this[int index]
		{
			get { return List[index] as CustomRegistrationField; }
			set { List[index] = value; }
		}

		/// <summary>
		/// Linear search returning the first field whose name matches, ignoring case, or null if
		/// none match. Because string.Compare accepts nulls, a null name matches a field whose Name
		/// is null.
		/// </summary>
		public CustomRegistrationField this[string name]
		{
			get
			{
				foreach (CustomRegistrationField field in this)
					if (string.Compare(field.Name, name, true) == 0) return field;
				return null;
			}
		}

		public void Add(CustomRegistrationField customField)
		{
			List.Add(customField);
		}

		public void Insert(int index, CustomRegistrationField customField)
		{
			List.Insert(index, customField);
		}

		public void Remove(CustomRegistrationField customField)
		{
			List.Remove(customField);
		}

		public void CopyTo(CustomRegistrationField[] array, int index)
		{
			List.CopyTo(array, index);
		}

		public int IndexOf(CustomRegistrationField customField)
		{
			return List.IndexOf(customField);
		}

		public bool Contains(CustomRegistrationField customField)
		{
			return List.Contains(customField);
		}
	}
}
