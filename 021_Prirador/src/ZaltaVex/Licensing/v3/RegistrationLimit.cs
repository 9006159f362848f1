/*
 * Models a registration requirement on a license: whether registration is mandatory, how often to
 * remind, which fields the form asks for, which servers and URLs it uses, and whether registration
 * already happened. Validate and GetInitialStage use these flags to decide whether to start at the
 * form, defer to the base checks, or record E_NotRegistered. ScheduleReminder, MarkRegistered and
 * RegisterCore change the stored state afterwards. WriteXmlContent and ReadXmlContent round-trip
 * the settings as attributes plus Required, Custom and Server child elements. Edits inside the
 * nested collections are forwarded through OnChanged under their property names.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Xml;
	using System.Collections;

	[Serializable]
	internal class RegistrationLimit : SuperFormLimit, IPurchaseLimit, IServerLimit
	{
		private bool _isMandatory = false;
		private int _reminderPeriod = 0;
		private CustomRegistrationFieldCollection _customFields;
		private string _followUpUrl = null;
		private string _privacyPolicyAddress = null;
		private string _purchaseUrl = null;
		private bool _canSkipServer = false;
		private int _serverRetries = 0;
		private string _logoResource = null;
		private StringCollection _requiredFields;
		private string _serialNumberMask = null;
		private bool _isRegistered = false;
		/// <summary>
		/// MinValue means no reminder is scheduled. It is left out of the XML, and as the earliest
		/// possible value it never counts as a future reminder in Validate.
		/// </summary>
		private DateTime _nextReminder = DateTime.MinValue;
		private UriCollection _servers = new UriCollection();
		
		/// <summary>
		/// Subscribes to the three child collections so that edits inside them surface as change
		/// notifications of this limit, named Servers, RequiredFields and CustomFields.
		/// </summary>
		public RegistrationLimit()
		{
			this._customFields = new CustomRegistrationFieldCollection();
			this._customFields.Changed += new ChangeEventHandler(this.customFields_Changed);

			this._requiredFields = new StringCollection();
			this._requiredFields.Changed += new ChangeEventHandler(this.requiredFields_Changed);

			this._servers.Changed += new ChangeEventHandler(this.servers_Changed);
		}

		private void servers_Changed(object sender, ChangeEventArgs e)
		{
			this.OnChanged(sender, "Servers", e);
		}
		
		private void requiredFields_Changed(object sender, ChangeEventArgs e)
		{
			this.OnChanged(sender, "RequiredFields", e);
		}
		
		private void customFields_Changed(object sender, ChangeEventArgs e)
		{
			this.OnChanged(sender, "CustomFields", e);
		}
	
		public bool IsMandatory
		{
			get { return this._isMandatory; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._isMandatory != value)
				{
					this._isMandatory = value;
					this.OnChanged("IsMandatory");
				}
			}
		}
		
		public int ReminderPeriod
		{
			get { return this._reminderPeriod; }
			set
			{
				base.ThrowIfReadOnly();
				// A value of 0 means no reminder period: ScheduleReminder then leaves NextReminder
				// alone, and WriteXmlContent omits the attribute.
				Guard.ThrowIfOutOfRange(value, 0, "ReminderPeriod");
				if (this._reminderPeriod != value)
				{
					this._reminderPeriod = value;
					this.OnChanged("ReminderPeriod");
				}
			}
		}
		
		public CustomRegistrationFieldCollection CustomFields
		{
			get { return this._customFields; }
		}

		public string FollowUpUrl
		{
			get { return this._followUpUrl; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._followUpUrl != value)
				{
					// The URL is checked only when the value actually changes and before it is
					// stored, so a rejected URL leaves the previous value in place.
					StringValidator.ThrowIfInsecureUrl(value, true);
					this._followUpUrl = value;
					this.OnChanged("FollowUpUrl");
				}
			}
		}
		
		public string PrivacyPolicyAddress
		{
			get { return this._privacyPolicyAddress; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._privacyPolicyAddress != value)
				{
					StringValidator.ThrowIfInsecureUrl(value, true);
					this._privacyPolicyAddress = value;
					this.OnChanged("PrivacyPolicyAddress");
				}
			}
		}		
		
		public string PurchaseUrl
		{
			get { return this._purchaseUrl; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._purchaseUrl != value)
				{
					StringValidator.ThrowIfInsecureUrl(value, true);
					this._purchaseUrl = value;
					this.OnChanged("PurchaseUrl");
				}
			}
		}
		
		public UriCollection Servers
		{
			get { return this._servers; }
		}		

		public bool CanSkipServer
		{
			get { return this._canSkipServer; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._canSkipServer != value)
				{
					this._canSkipServer = value;
					this.OnChanged("CanSkipServer");
				}
			}
		}
		
		public int ServerRetries
		{
			get { return this._serverRetries; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._serverRetries != value)
				{
					this._serverRetries = value;
					this.OnChanged("ServerRetries");
				}
			}
		}		
		
		public string LogoResource
		{
			get { return this._logoResource; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._logoResource != value)
				{
					StringValidator.ThrowIfInsecureUrl(value, true);
					this._logoResource = value;
					this.OnChanged("LogoResource");
				}
			}
		}

		public StringCollection RequiredFields
		{
			get { return this._requiredFields; }
		}
		
		public string SerialNumberMask
		{
			get { return this._serialNumberMask; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._serialNumberMask != value)
				{
					this._serialNumberMask = value;
					this.OnChanged("SerialNumberMask");
				}
			}
		}		

		public bool IsRegistered
		{
			get { return this._isRegistered; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._isRegistered != value)
				{
					this._isRegistered = value;
					this.OnChanged("IsRegistered");
				}
			}
		}
		
		public DateTime NextReminder
		{
			get { return this._nextReminder; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._nextReminder != value)
				{
					this._nextReminder = value;
					this.OnChanged("NextReminder");
				}
			}
		}
		
		private bool _showActivationOption = false;
		public bool ShowActivationOption
		{
			get { return this._showActivationOption; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._showActivationOption != value)
				{
					this._showActivationOption = value;
					this.OnChanged("ShowActivationOption");
				}
			}
		}

		public override string Description
		{
			get { return Messages.GetString("M_RegistrationLimitDescription"); }
		}

		public override string Name
		{
			get { return "Registration"; }
		}

		/// <summary>
		/// Defaults to true, so a limit read without an autoShowForm attribute auto-shows its form;
		/// only the false value is ever written.
		/// </summary>
		private bool _autoShowForm = true;
		/// <summary>
		/// Reported as true whenever the form is auto-shown; otherwise the base class decides.
		/// </summary>
		public override bool IsGui
		{
			get
			{
				if (this._autoShowForm)
					return true;
				return base.IsGui;
			}
		}
		
		public bool AutoShowForm
		{
			get { return this._autoShowForm; }
			set
			{
				base.ThrowIfReadOnly();
				if (this._autoShowForm != value)
				{
					this._autoShowForm = value;
					this.OnChanged("AutoShowForm");
				}
			}
		}

		/// <summary>
		/// Locks the custom-field and required-field collections along with the base state; the
		/// Servers collection is not included in this call.
		/// </summary>
		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly();
			this._customFields.MakeReadOnly();
			this._requiredFields.MakeReadOnly();
		}
		
		/// <summary>
		/// Only two cases record E_NotRegistered for an unregistered limit. The first is a
		/// mandatory limit outside a desktop context. The second is a mandatory limit on the
		/// desktop whose form is not auto-shown. Every other path defers to base.Validate. A
		/// non-mandatory limit returns early once its form has been shown or its reminder date is
		/// still ahead of the effective date.
		/// </summary>
		public override ValidationResult Validate(ProtectedLicenseContext context)
		{
			if (this._isRegistered)
				return base.Validate(context);

			// Outside a desktop context the form-shown, reminder and auto-show checks below are
			// not consulted at all.
			if (!context.IsDesktopContext)
			{
				if (this._isMandatory)
					return context.RecordNormalError("E_NotRegistered", this);
				return base.Validate(context);
			}

			if (!this._isMandatory)
			{
				if (this.FormShown || this._nextReminder > context.EffectiveDate)
					return base.Validate(context);
			}

			if (!this._autoShowForm)
			{
				if (!this._isMandatory)
					return base.Validate(context);
				return context.RecordNormalError("E_NotRegistered", this);
			}
			
			return base.Validate(context);
		}

		/// <summary>
		/// An unregistered limit with AutoShowForm starts at the form stage regardless of
		/// IsMandatory or any pending reminder; every other case uses the base stage.
		/// </summary>
		public override InitialStage GetInitialStage(ProtectedLicenseContext context)
		{
			if (!this._isRegistered && this._autoShowForm)
			{
				return InitialStage.ShowForm;
			}
			
			return base.GetInitialStage(context);
		}
		
		/// <summary>
		/// Writes only non-default settings as attributes, so missing attributes read back as
		/// false, 0, null, MinValue, or true for autoShowForm. isRegistered and nextReminder are
		/// emitted only under RetryPolicy.Editing.
		/// </summary>
		protected override bool WriteXmlContent(XmlWriter w, RetryPolicy wm)
		{
			if (wm == RetryPolicy.Editing && this._isRegistered)
				w.WriteAttributeString("isRegistered", "true");
			if (this._isMandatory)
				w.WriteAttributeString("isMandatory", "true");
			if (this._showActivationOption)
				w.WriteAttributeString("showActivationOption", "true");
			if (this._canSkipServer)
				w.WriteAttributeString("canSkipServer", "true");
			if (this._serverRetries > 0)
				w.WriteAttributeString("serverRetries", this._serverRetries.ToString());
			if (!this._autoShowForm)
				w.WriteAttributeString("autoShowForm", "false");
			if (this._reminderPeriod > 0)
				w.WriteAttributeString("reminderPeriod", this._reminderPeriod.ToString());
			if (wm == RetryPolicy.Editing && this._nextReminder != DateTime.MinValue)
				w.WriteAttributeString("nextReminder", Cvt.ToW3CDateString(this._nextReminder));
			if (this._serialNumberMask != null)
				w.WriteAttributeString("serialNumberMask", this._serialNumberMask);
			if (this._purchaseUrl != null)
				w.WriteAttributeString("purchaseUrl", Cvt.EscapeUrlString(this._purchaseUrl));
			if (this._followUpUrl != null)
				w.WriteAttributeString("followUpUrl", Cvt.EscapeUrlString(this._followUpUrl));
			if (this._privacyPolicyAddress != null)
				w.WriteAttributeString("privacyPolicyAddress", Cvt.EscapeUrlString(this._privacyPolicyAddress));
			if (this._logoResource != null)
				w.WriteAttributeString("logoResource", Cvt.EscapeUrlString(this._logoResource));
			
			// The base content follows this limit's attributes and comes before any child element.
			// A false result from the base aborts the whole write.
			if (base.WriteXmlContent(w, wm) == false)
				return false;
			
			if (this._requiredFields.Count > 0)
				this._requiredFields.WriteElements(w, null, "Required", "field");
			
			// Each custom field becomes a Custom element. Its type is written as the enum's
			// integer value, and customType is written only for CustomFieldType.Custom. A field
			// without a Name makes the method return false while its Custom element is still open.
			foreach (CustomRegistrationField l in this._customFields)
			{
				w.WriteStartElement("Custom");
				if (l.Name == null)
					return false;
				w.WriteAttributeString("field", l.Name);
				if (l.DisplayName != null)
					w.WriteAttributeString("displayName", l.DisplayName);
				w.WriteAttributeString("type", ((int)l.FieldType).ToString());
				if (l.CustomTypeName != null && l.FieldType == CustomFieldType.Custom)
					w.WriteAttributeString("customType", l.CustomTypeName);
				w.WriteEndElement();
			}

			// Server addresses are URL-escaped here and unescaped again by ReadXmlContent.
			foreach (string s in this._servers)
			{
				w.WriteStartElement("Server");
				w.WriteAttributeString("address", Cvt.EscapeUrlString(s));
				w.WriteEndElement();
			}
			
			return true;
		}

		/// <summary>
		/// Resets every setting from the attributes and clears all three collections, so a reused
		/// instance keeps nothing from earlier content. For example, a missing autoShowForm
		/// attribute gives true, and a missing nextReminder gives MinValue.
		/// </summary>
		protected override bool ReadXmlContent(XmlReader r)
		{
			this._servers.Clear();
			
			this._canSkipServer = (r.GetAttribute("canSkipServer") == "true");
			string s = r.GetAttribute("serverRetries");
			if (s != null)
				this._serverRetries = Cvt.ToInt32(s);
			else
				this._serverRetries = 0;
			
			this._customFields.Clear();
			this._requiredFields.Clear();
			
			this._isMandatory = (r.GetAttribute("isMandatory") == "true");
			this._autoShowForm = r.GetAttribute("autoShowForm") != "false";
			this._isRegistered = (r.GetAttribute("isRegistered") == "true");
			this._serialNumberMask = r.GetAttribute("serialNumberMask");
			this._showActivationOption = (r.GetAttribute("showActivationOption") == "true");
			
			s = r.GetAttribute("reminderPeriod");
			if (s != null)
				this._reminderPeriod = Cvt.ToInt32(s);
			else
				this._reminderPeriod = 0;
			
			s = r.GetAttribute("nextReminder");
			if (s != null)
				this._nextReminder = Cvt.ToW3CDate(s);
			else
				this._nextReminder = DateTime.MinValue;
			
			this._purchaseUrl = Cvt.UnescapeUrlString(r.GetAttribute("purchaseUrl"));
			this._followUpUrl = Cvt.UnescapeUrlString(r.GetAttribute("followUpUrl"));
			this._privacyPolicyAddress = Cvt.UnescapeUrlString(r.GetAttribute("privacyPolicyAddress"));
			this._logoResource = Cvt.UnescapeUrlString(r.GetAttribute("logoResource"));
			
			// All attributes are taken above, while the reader still sits on this limit's own
			// element.
			if (base.ReadXmlContent(r) == false)
				return false;

			// An empty element has no children; one Read steps past it and the read succeeds.
			if (r.IsEmptyElement)
			{
				r.Read();
				return true;
			}
			
			// Walks the child elements until the first node that is not a start element; that node
			// is consumed and ends the loop. A Server element without address, a Custom element
			// without field or type, or a Limit child that the base rejects fails the whole read.
			r.Read();
			while (!r.EOF)
			{
				if (r.IsStartElement())
				{
					switch (r.Name)
					{
						case "Server":
							s = r.GetAttribute("address");
							if (s == null)
								return false;
							this._servers.Add(Cvt.UnescapeUrlString(s));
							
							r.Read();
							break;
							
						case "Custom":
							string field = r.GetAttribute("field");
							if (field == null)
								return false;
							string displayName = r.GetAttribute("displayName");
							s = r.GetAttribute("type");
							if (s == null)
								return false;
							string customName = r.GetAttribute("customType");
							// The type attribute is cast directly to CustomFieldType, so a number
							// outside the enum is kept as it is.
							this._customFields.AddField(new CustomRegistrationField(field, displayName, (CustomFieldType)Cvt.ToInt32(s), customName));
							r.Read();
							break;
							
						case "Required":
							this._requiredFields.ReadElements(r, null, "Required", "field", false);
							break;
							
						case "Limit":
							if (base.OnReadLimitData(r))
								break;
							return false;
							
						default:
							// An unknown child element is skipped together with its whole subtree.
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
		
		/// <summary>
		/// A mandatory limit cannot be postponed and returns false without any change. Otherwise, a
		/// period of 7 sets NextReminder to the effective date plus 7 days, which Validate then
		/// treats as a pending reminder. A period of 0 returns true without scheduling anything.
		/// </summary>
		public virtual bool ScheduleReminder(ProtectedLicenseContext context)
		{
			if (this._isMandatory)
				return false;
			
			if (this._reminderPeriod > 0)
			{
				this._nextReminder = context.EffectiveDate.AddDays(this._reminderPeriod);
				this.OnChanged("NextReminder");
			}
			
			return true;
		}
		
		/// <summary>
		/// Refuses for mandatory limits. Otherwise it sets the flag directly, so the read-only
		/// check in the IsRegistered setter is skipped.
		/// </summary>
		public virtual bool MarkRegistered(ProtectedLicenseContext context)
		{
			if (this._isMandatory)
				return false;
			
			this._isRegistered = true;			
			this.OnChanged("IsRegistered");

			return true;
		}
		
		
		/// <summary>
		/// Runs registration synchronously. BeginRegister wraps the same RegisterCore and argument
		/// array in a RegisterOperation instead.
		/// </summary>
		public ValidationResult RegisterWithValues(ProtectedLicenseContext context, bool needsCompletion, LicenseValuesDictionary registrationValues)
		{
			return this.RegisterCore(context, needsCompletion, new object[] { registrationValues });
		}
		
		/// <summary>
		/// args[0] carries the registration values. When another license in the same file can be
		/// unlocked by serial, the serialNumber value selects and unlocks that license. The values,
		/// activation and upgrade steps then apply to that license instead of this one. A failed
		/// lookup or unlock gives Canceled, and any exception gives Invalid.
		/// </summary>
		private ValidationResult RegisterCore(ProtectedLicenseContext context, bool needsCompletion, object[] args)
		{
			try
			{
				bool sno = false;
				SecureLicense lic = this.License;
				LicenseValuesDictionary registration = args[0] as LicenseValuesDictionary;
				
				foreach (SecureLicense l in this.License.LicenseFile.Licenses)
				{
					if (l != this.License && l.CanUnlockBySerial)
					{
						sno = true;
						break;
					}
				}
				
				// With no other serial-unlockable license, lic stays this limit's own license.
				if (sno)
				{
					string serial = registration["serialNumber"];
					
					lic = this.FindLicenseBySerial(context, serial);
					if (lic == null || !lic.Unlock(context, serial))
						return ValidationResult.Canceled;
				}

				// Every entry is copied into the chosen license's RegistrationInfo, including
				// control keys such as serialNumber and _autoactivate.
				foreach (DictionaryEntry de in registration)
					lic.RegistrationInfo[de.Key as string] = de.Value as string;

				// Activation runs only when the _autoactivate value is "true", Cvt.CanAutoActivate
				// allows it, and the license has an ActivationLimit with at least one server. The
				// activation result is not checked.
				if (registration["_autoactivate"] == "true" && Cvt.CanAutoActivate(null))
				{
					ActivationLimit a = lic.Limits.Find(typeof(ActivationLimit), true) as ActivationLimit;
					if (a != null && a.Servers.Count > 0)
						a.Validate(context, true, null);
				}
				
				// An upgrade serial is considered only when registration switched to another
				// license. Without an upgradeSerialNumber, FindUpgradeLimit returns null and this
				// step does nothing.
				if (lic != this.License)
				{
					UpgradeLimit au = this.FindUpgradeLimit(context, lic, registration["upgradeSerialNumber"]);
					if (au != null && au.Unlock(context, registration["upgradeSerialNumber"]) == false)
						return ValidationResult.Canceled;
				}
				
				// The flag is set only when this limit's own license was registered; the change
				// event is raised in both cases.
				if (sno == false)
					this._isRegistered = true;

				this.OnChanged("IsRegistered");
				
				if (this._followUpUrl != null)
				{
					// Keyword tokens in the follow-up URL are expanded against the license that
					// was actually registered before the URL is opened.
					StringValidator.OpenUrl(Cvt.ExpandKeywordTokensForUrl(this._followUpUrl, ProtectedLicenseContext.Create(lic, context)).ToString(), true);
				}
				
				// Registering this license itself is immediately Valid; registering another
				// license is handed to ApplyServerLicense with that license's file and id.
				return lic == this.License ? ValidationResult.Valid : context.ApplyServerLicense(lic.LicenseFile, lic.LicenseId);
			}
			catch (Exception)
			{
			}
			
			return ValidationResult.Invalid;
		}
		
		public RegisterOperation BeginRegister(ProtectedLicenseContext context, bool needsCompletion, LicenseValuesDictionary registrationValues, EventHandler callback)
		{
			return new RegisterOperation(new ValidationHandler(this.RegisterCore), context, needsCompletion, new object[] { registrationValues }, callback);
		}

		
		/// <summary>
		/// Tries the serial against every other serial-unlockable license in the file that can
		/// validate the context's licensed type. It returns the first license whose
		/// SerialNumberInfo accepts the serial. E_InvalidSerialNumber is recorded only if at least
		/// one such candidate existed and none matched; with no candidates, null is returned
		/// without an error.
		/// </summary>
		public SecureLicense FindLicenseBySerial(ProtectedLicenseContext context, string serialNumber)
		{
			Guard.ThrowIfNull(context, "context");
			Guard.ThrowIfNull(serialNumber, "serialNumber");
			
			bool sno = false;
			
			foreach (SecureLicense l in this.License.LicenseFile.Licenses)
			{
				if (l.CanUnlockBySerial && l != this.License && l.CanValidate(context.LicensedType.FullName))
				{
					sno = true;
					
					int value;
					byte[] payload;
					
					if (context.TryValidateSerial(serialNumber, l.SerialNumberInfo, out value, out payload))
						return l;
				}
			}
			
			if (sno)
				context.RecordNormalError("E_InvalidSerialNumber", this, serialNumber);

			return null;
		}

		
		/// <summary>
		/// A null serial means no upgrade and returns null without recording anything. Otherwise
		/// the method returns the first UpgradeLimit of the license whose serial info accepts the
		/// serial. An error is recorded only when the license is serial-unlockable and has at least
		/// one upgrade limit.
		/// </summary>
		public UpgradeLimit FindUpgradeLimit(ProtectedLicenseContext context, SecureLicense license, string serialNumber)
		{
			Guard.ThrowIfNull(context, "context");
			Guard.ThrowIfNull(license, "license");
			
			if (serialNumber == null)
				return null;
			
			Limit[] limits = license.Limits.FindAll(typeof(UpgradeLimit), true);
			
			foreach (UpgradeLimit l in limits)
			{
				int value;
				byte[] payload;
				if (context.TryValidateSerial(serialNumber, l.SerialNumberInfo, out value, out payload))
					return l;
			}
			
			if (license.CanUnlockBySerial && limits.Length > 0)
				context.RecordNormalError("E_InvalidSerialNumber", license, serialNumber);

			return null;
		}
	}
}
