using System;
using System.ComponentModel;
using System.Resources;
using System.Globalization;
using System.Xml;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Policy;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>Represents a limit that requires that the end user has registered the software.</summary>
	[Serializable]
	class RegistrationLimit : SuperFormLimit, IPurchaseLimit, IServerLimit
	{
		private string fPurchaseUrl, fFollowUpUrl, fLogoResource;
		private int fReminderPeriod = 0;
		private string fPrivacyPolicyAddress;
		private bool fCanSkipServer = false;
		private int fServerRetries = 0;
		private UriCollection fServers = new UriCollection();
		private string fSerialMask;
		private DateTime fNextReminder = DateTime.MinValue;
		private bool fIsMandatory;
		private bool fIsRegistered;
		private bool fShowActivationOption;
		private bool fAutoShowForm = true;
		private CustomRegistrationFieldCollection fCustomFields;
		private StringCollection fRequiredFields;
		/// <summary>Create a new limit.</summary>
		public RegistrationLimit()
			: base()
		{
			// The collections forward their change events as named property changes, so edits
			// inside them reach the same change tracking as the property setters.
			fCustomFields = new CustomRegistrationFieldCollection();
			fCustomFields.Changed += new CollectionChangedHandler(CustomChanged);
			fRequiredFields = new StringCollection();
			fRequiredFields.Changed += new CollectionChangedHandler(RequiredChanged);
			fServers.Changed += new CollectionChangedHandler(fServers_Changed);
		}

		private void fServers_Changed(object sender, CollectionChangedEventArgs e)
		{
			OnChanged(sender, "Servers", e);
		}

		private void RequiredChanged(object sender, CollectionChangedEventArgs e)
		{
			OnChanged(sender, "RequiredFields", e);
		}

		private void CustomChanged(object sender, CollectionChangedEventArgs e)
		{
			OnChanged(sender, "CustomFields", e);
		}

		/// <summary>Gets or sets whether the end user must register the software to proceed.</summary>
		/// <returns>true if mandatory, false if not.</returns>
		public bool IsMandatory
		{
			get { return fIsMandatory; }
			set
			{
				OnWillModify();
				if (fIsMandatory != value)
				{
					fIsMandatory = value;
					OnChanged("IsMandatory");
				}
			}
		}

		/// <summary>Gets or sets the interval at which to remind users to register (in days).</summary>
		/// <returns>The value of the reminder period.</returns>
		public int ReminderPeriod
		{
			get { return fReminderPeriod; }
			set
			{
				OnWillModify();
				// Negative periods are rejected; zero means no reminder is scheduled.
				Guard.RequireGreaterOrEqual(value, 0, "ReminderPeriod");
				if (fReminderPeriod != value)
				{
					fReminderPeriod = value;
					OnChanged("ReminderPeriod");
				}
			}
		}

		/// <summary>Gets the collection of custom fields. </summary>
		/// <returns>The value of the collection, which maintains the order in which it was added.</returns>
		public CustomRegistrationFieldCollection CustomFields
		{
			get
			{
				return fCustomFields;
			}
		}

		/// <summary>Gets or sets the location to which to direct an end user to follow up upon successful registration.</summary>
		/// <returns>The value of the address.</returns>
		public string FollowUpUrl
		{
			get { return fFollowUpUrl; }
			set
			{
				OnWillModify();
				if (fFollowUpUrl != value)
				{
					ArgumentChecker.ValidateUrl(value, true);
					fFollowUpUrl = value;
					OnChanged("FollowUpUrl");
				}
			}
		}

		/// <summary>Gets or sets the privacy policy which the end user must consent to.</summary>
		/// <returns>The value of the privacy policy.</returns>
		public string PrivacyPolicyAddress
		{
			get { return fPrivacyPolicyAddress; }
			set
			{
				OnWillModify();
				if (fPrivacyPolicyAddress != value)
				{
					ArgumentChecker.ValidateUrl(value, true);
					fPrivacyPolicyAddress = value;
					OnChanged("PrivacyPolicyAddress");
				}
			}
		}

		/// <summary>Gets the web address to direct a user to when purchasing a serial number.</summary>
		/// <returns>The value of the address.</returns>
		public string PurchaseUrl
		{
			get { return fPurchaseUrl; }
			set
			{
				OnWillModify();
				if (fPurchaseUrl != value)
				{
					ArgumentChecker.ValidateUrl(value, true);
					fPurchaseUrl = value;
					OnChanged("PurchaseUrl");
				}
			}
		}

		/// <summary>Gets a <see cref="UriCollection">collection</see> of servers that can optionally contain the registration information online.</summary>
		/// <returns>A valid collection.</returns>
		public UriCollection Servers
		{
			get { return fServers; }
		}

		/// <summary>Gets or sets whether the end user may set up the registration information manually and skip the server steps.</summary>
		/// <returns>true if server registration is optional, false if server registration is always used</returns>
		public bool CanSkipServer
		{
			get { return fCanSkipServer; }
			set
			{
				OnWillModify();
				if (fCanSkipServer != value)
				{
					fCanSkipServer = value;
					OnChanged("CanSkipServer");
				}
			}
		}

		/// <summary>Gets or sets how many multiple attempts to register should be made on the server before giving up.</summary>
		/// <returns>The value of the server retry count.</returns>
		public int ServerRetries
		{
			get { return fServerRetries; }
			set
			{
				OnWillModify();
				if (fServerRetries != value)
				{
					fServerRetries = value;
					OnChanged("ServerRetries");
				}
			}
		}

		/// <summary>Gets or sets the resource string containing the location of the logo to be used in the registration dialog.</summary>
		/// <returns>The value of the logo resource.</returns>
		public string LogoResource
		{
			get { return fLogoResource; }
			set
			{
				OnWillModify();
				if (fLogoResource != value)
				{
					ArgumentChecker.ValidateUrl(value, true);
					fLogoResource = value;
					OnChanged("LogoResource");
				}
			}
		}

		/// <summary>Gets the collection of fields that are required to be filled in.</summary>
		/// <returns>The value of the collection.</returns>
		public StringCollection RequiredFields { get { return fRequiredFields; } }

		/// <summary>Gets or sets the regular expression to use to validate incoming serial numbers.</summary>
		/// <returns>The value of the mask.</returns>
		public string SerialNumberMask
		{
			get { return fSerialMask; }
			set
			{
				OnWillModify();
				if (fSerialMask != value)
				{
					fSerialMask = value;
					OnChanged("SerialNumberMask");
				}
			}
		}

		/// <summary>Gets or sets whether the user has successfully registered or not.</summary>
		/// <returns>true if registered; false if not.</returns>
		public bool IsRegistered
		{
			get { return fIsRegistered; }
			set
			{
				OnWillModify();
				if (fIsRegistered != value)
				{
					fIsRegistered = value;
					OnChanged("IsRegistered");
				}
			}
		}
		
		/// <summary>Gets or sets the next time the user should be reminded. Set to <see cref="DateTime.MinValue" /> if the user should be given a chance to register.</summary>
		/// <returns>The value of the reminder time.</returns>
		public DateTime NextReminder
		{
			get { return fNextReminder; }
			set
			{
				OnWillModify();
				if (fNextReminder != value)
				{
					fNextReminder = value;
					OnChanged("NextReminder");
				}
			}
		}

		/// <summary>Gets or sets whether to include an option to activate the software in the registration page.</summary>
		/// <returns>true to include the option; false not to.</returns>
		public bool ShowActivationOption
		{
			get { return fShowActivationOption; }
			set
			{
				OnWillModify();
				if (fShowActivationOption != value)
				{
					fShowActivationOption = value;
					OnChanged("ShowActivationOption");
				}
			}
		}

		/// <summary>Gets a string describing this limit, suitable for display to an end user.</summary>
		/// <returns>The value of the description.</returns>
		public override string Description
		{
			get
			{
				return LicenseMessages.LocalString("M_RegistrationLimitDescription", new object[0]);
			}
		}

		/// <summary>Gets the name of the limit.</summary>
		/// <returns>The name of the limit, suitable for storing as XML.</returns>
		public override string Name
		{
			get { return "Registration"; }
		}

		/// <summary>Gets whether this limit requires user interaction.</summary>
		/// <returns>true if the software must be interactive; false it the software can run unattended.</returns>
		public override bool IsGui
		{
			get
			{
				// An automatically shown form makes the limit interactive whatever the base class
				// reports.
				if (AutoShowForm)
					return true;
				return base.IsGui;
			}
		}

		/// <summary>Gets or sets whether the limit should automatically be displayed when it is found to be not unlocked.</summary>
		/// <returns>true to automatically show the limit form; false not to.</returns>
		public bool AutoShowForm
		{
			get { return fAutoShowForm; }
			set
			{
				OnWillModify();
				if (fAutoShowForm != value)
				{
					fAutoShowForm = value;
					OnChanged("AutoShowForm");
				}
			}
		}

		internal protected override void ResetState()
		{
			base.ResetState();
			// After a state reset, custom and required fields can no longer be edited.
			this.fCustomFields.MakeReadOnly();
			this.fRequiredFields.MakeReadOnly();
		}
		/// <summary>Checks whether the current settings are valid for the current context.</summary>
		/// <param name="context"><see cref="LicenseValidationContext" /> which holds information about the <see cref="SecureLicense" /> currently being checked.</param>
		/// <returns>true if the settings are valid; false otherwise.</returns>
		public override ValidationResult Validate(LicenseValidationContext context)
		{
			// Check for registration
			if (fIsRegistered)
				return base.Validate(context);

			// Outside an activation attempt, an unregistered user is blocked only when
			// registration is mandatory.
			if (!context.isActivationAttempt)
			{
				// Check for compulsory registration
				if (fIsMandatory)
					return context.AddValidationError("E_NotRegistered", this, new object[0]);
				return base.Validate(context);
			}

			// Check whether it is time for another reminder
			if (!fIsMandatory && (FormShown || fNextReminder > context.time))
				return base.Validate(context);

			// With the form shown automatically this returns the base result even for mandatory
			// registration.
			if (fAutoShowForm)
				return base.Validate(context);

			// Check if it is necessary to register
			if (fIsMandatory)
				return context.AddValidationError("E_NotRegistered", this, new object[0]);
			else
				return base.Validate(context);
		}

		/// <summary>Performs a fast check to determine whether this limit allows access to the feature it represents.</summary>
		/// <param name="context"><see cref="LicenseValidationContext" /> which holds information about the <see cref="SecureLicense" /> currently being checked.</param>
		/// <returns><see cref="ExtensionState.Indeterminate" /> if the user has not registered and the form is shown automatically; otherwise the result of the default processing.</returns>
		public override ExtensionState CheckAccess(LicenseValidationContext context)
		{
			// Reports Indeterminate rather than Denied so that the form can still be offered to an
			// unregistered user.
			if (!fIsRegistered && fAutoShowForm)
				return ExtensionState.Indeterminate;
			return base.CheckAccess(context);
		}

		/// <summary>Writes the derived class' settings to <see cref="XmlWriter" />.</summary>
		/// <param name="writer">The XmlWriter instance to use to write data.</param>
		/// <param name="flags">Flags indicating how to serialize.</param>
		/// <returns>True if there were attributes written or no attributes were necessary; false if data could not be correctly.</returns>
		protected override bool WriteXmlAttributes(System.Xml.XmlWriter writer, LicenseSerializationContext flags)
		{
			// Write attributes
			if (flags == LicenseSerializationContext.Normal && fIsRegistered)
				writer.WriteAttributeString("isRegistered", true.ToString().ToLowerInvariant());
			if (fIsMandatory)
				writer.WriteAttributeString("isMandatory", true.ToString().ToLowerInvariant());
			if (fShowActivationOption)
				writer.WriteAttributeString("showActivationOption", true.ToString().ToLowerInvariant());
			if (fCanSkipServer)
				writer.WriteAttributeString("canSkipServer", true.ToString().ToLowerInvariant());
			if (fServerRetries > 0)
				writer.WriteAttributeString("serverRetries", fServerRetries.ToString(CultureInfo.InvariantCulture));
			if (!fAutoShowForm)
				writer.WriteAttributeString("autoShowForm", false.ToString().ToLowerInvariant());
			if (fReminderPeriod > 0)
				writer.WriteAttributeString("reminderPeriod", fReminderPeriod.ToString(CultureInfo.InvariantCulture));
			// Per-user state such as the registered flag and the next reminder is written only
			// with the Normal context, leaving it out of other serialization modes.
			if (flags == LicenseSerializationContext.Normal && fNextReminder != DateTime.MinValue)
				writer.WriteAttributeString("nextReminder", NumberParser.DateTimeToXml(fNextReminder));
			if (fSerialMask != null)
				writer.WriteAttributeString("serialNumberMask", fSerialMask);
			if (fPurchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", NumberParser.XmlEncode(fPurchaseUrl));
			if (fFollowUpUrl != null)
				writer.WriteAttributeString("followUpUrl", NumberParser.XmlEncode(fFollowUpUrl));
			if (fPrivacyPolicyAddress != null)
				writer.WriteAttributeString("privacyPolicyAddress", NumberParser.XmlEncode(fPrivacyPolicyAddress));
			if (fLogoResource != null)
				writer.WriteAttributeString("logoResource", NumberParser.XmlEncode(fLogoResource));

			// Write base stuff
			if (!base.WriteXmlAttributes(writer, flags))
				return false;

			// Write required fields
			if (fRequiredFields.Count > 0)
			{
				fRequiredFields.WriteXml(writer, null, "Required", "field");
			}

			// Write custom fields
			foreach (CustomRegistrationField field in fCustomFields)
			{
				writer.WriteStartElement("Custom");
				// A nameless custom field aborts serialization after its start element was already
				// written, leaving the output partial.
				if (field.Name == null)
					return false;
				writer.WriteAttributeString("field", field.Name);
				if (field.DisplayName != null)
					writer.WriteAttributeString("displayName", field.DisplayName);
				// The field type is stored as its integer value, so reordering the enum values
				// would change how saved files read back.
				writer.WriteAttributeString("type", ((int)field.FieldType).ToString(CultureInfo.InvariantCulture));
				if (field.CustomTypeName != null && field.FieldType == CustomFieldType.Custom)
					writer.WriteAttributeString("customType", field.CustomTypeName);
				writer.WriteEndElement();
			}

			// Write servers
			foreach (string server in fServers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", NumberParser.XmlEncode(server));
				writer.WriteEndElement();
			}

			return true;
		}

		/// <summary>Reads the derived class' settings from an <see cref="XmlReader" /> without reading the end element.</summary>
		/// <param name="reader">The XmlReader instance to use to read data.</param>
		/// <returns>True if there were attributes read correctly; false if required attributes were missing.</returns>
		protected override bool ReadXmlAttributes(System.Xml.XmlReader reader)
		{
			// Read attributes
			fServers.Clear();
			this.fCanSkipServer = reader.GetAttribute("canSkipServer") == "true";
			String att_retries = reader.GetAttribute("serverRetries");
			if (att_retries != null)
				this.fServerRetries = NumberParser.XmlToInt(att_retries);
			else
				this.fServerRetries = 0;

			this.fCustomFields.Clear();
			this.fRequiredFields.Clear();

			fIsMandatory = reader.GetAttribute("isMandatory") == "true";
			fAutoShowForm = reader.GetAttribute("autoShowForm") != "false";
			fIsRegistered = reader.GetAttribute("isRegistered") == "true";
			fSerialMask = reader.GetAttribute("serialNumberMask");
			fShowActivationOption = reader.GetAttribute("showActivationOption") == "true";
			
			att_retries = reader.GetAttribute("reminderPeriod");
			if (att_retries != null)
				this.fReminderPeriod = NumberParser.XmlToInt(att_retries);
			else
				this.fReminderPeriod = 0;
			att_retries = reader.GetAttribute("nextReminder");
			if (att_retries != null)
				this.fNextReminder = NumberParser.XmlToDateTime(att_retries);
			else
				this.fNextReminder = DateTime.MinValue;
			this.fPurchaseUrl = NumberParser.XmlDecode(reader.GetAttribute("purchaseUrl"));
			this.fFollowUpUrl = NumberParser.XmlDecode(reader.GetAttribute("followUpUrl"));
			this.fPrivacyPolicyAddress = NumberParser.XmlDecode(reader.GetAttribute("privacyPolicyAddress"));
			this.fLogoResource = NumberParser.XmlDecode(reader.GetAttribute("logoResource"));

			// Read base stuff
			if (!base.ReadXmlAttributes(reader))
				return false;

			// Read child nodes
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();
			while (!reader.EOF)
			{
				// The first non-start node ends the child list; reading past it leaves the reader
				// after this element.
				if (!reader.IsStartElement())
				{
					reader.Read();
					break;
				}
				switch (reader.Name)
				{
					case "Server":
						att_retries = reader.GetAttribute("address");
						if (att_retries == null)
							return false;
						fServers.Add(NumberParser.XmlDecode(att_retries));
						reader.Read();
						break;
					case "Custom":
						string fieldName = reader.GetAttribute("field");
						if (fieldName == null)
							return false;
						string displayName = reader.GetAttribute("displayName");
						att_retries = reader.GetAttribute("type");
						if (att_retries == null)
							return false;
						string customTypeName = reader.GetAttribute("customType");
						this.fCustomFields.Add(new CustomRegistrationField(fieldName, displayName, (CustomFieldType)NumberParser.XmlToInt(att_retries), customTypeName));
						reader.Read();
						break;
					case "Required":
						// The Required case leaves advancing the reader to the collection's own
						// reader.
						fRequiredFields.ReadXml(reader, null, "Required", "field", false);
						break;
					case "Limit":
						if (!ReadNestedLimit(reader))
							return false;
						break;
					default:
						// Unknown children are skipped whole, so newer elements do not stop the
						// read.
						reader.Skip();
						break;
				}
			}

			return true;
		}

		/// <summary>Schedules the next registration reminder.</summary>
		/// <param name="context"><see cref="LicenseValidationContext" /> which holds information about the <see cref="SecureLicense" /> currently being checked.</param>
		/// <returns>false if registration is mandatory; true otherwise.</returns>
		public virtual bool ScheduleReminder(LicenseValidationContext context)
		{
			if (fIsMandatory)
				return false;
			if (fReminderPeriod > 0)
			{
				// For example, a context time of day 1 and a period of 7 puts the next reminder on
				// day 8; a zero period leaves the reminder unchanged.
				this.fNextReminder = context.time.AddDays(fReminderPeriod);
				OnChanged("NextReminder");
			}
			return true;
		}

		/// <summary>Marks this limit as registered.</summary>
		/// <param name="context"><see cref="LicenseValidationContext" /> which holds information about the <see cref="SecureLicense" /> currently being checked.</param>
		/// <returns>false if registration is mandatory; true otherwise.</returns>
		public virtual bool MarkRegisteredIfOptional(LicenseValidationContext context)
		{
			if (fIsMandatory)
				return false;
			fIsRegistered = true;
			OnChanged("IsRegistered");
			return true;
		}

		/// <summary>Registers a new <see cref="SecureLicense" />.</summary>
		/// <returns>A <see cref="ValidationResult" /> enumeration.</returns>
		/// <param name="context"><see cref="LicenseValidationContext" /> which holds information about the <see cref="SecureLicense" /> currently being checked.</param>
		/// <param name="showUI">true to allow user interaction, false to operate silently.</param>
		/// <param name="dict">A <see cref="LicenseValuesDictionary"/> object holding the registration values.</param>
		public ValidationResult Register(LicenseValidationContext context, bool showUI, LicenseValuesDictionary dict)
		{
			return Register(context, showUI, new object[] { dict });
		}

		private ValidationResult Register(LicenseValidationContext context, bool showUI, object[] args)
		{
			try
			{
				bool serialsNecessary = false;

				// Get current license
				SecureLicense license = this.License;

				// Pick out info
				LicenseValuesDictionary info = args[0] as LicenseValuesDictionary;

				ValidationRecord record = new ValidationRecord("E_CouldNotRegister", this, null, ErrorSeverity.Normal, new object[0]);

				// Check if serials are necessary
				{
					// Serials are needed only if another license in the same file can be unlocked
					// by serial; the current license never counts.
					foreach (SecureLicense inLicense in this.License.LicenseFile.Licenses)
					{
						if (ReferenceEquals(inLicense, this.License) || !inLicense.CanUnlockBySerial)
							continue;
						serialsNecessary = true;
						break;
					}

					if (serialsNecessary)
					{
						string serialNumber = info["serialNumber"];

						// Validate serial number
						license = FindLicenseBySerial(context, serialNumber);

						// A serial that matches no license, or fails its check, cancels
						// registration with nothing yet stored.
						if (license == null || !license.CheckSerial(context, serialNumber))
							return ValidationResult.Canceled;
					}
				}

				// Set up new registration dictionary, all validation passed
				foreach (DictionaryEntry kvp in info)
				{
					// Every submitted value is copied into the chosen license, which may differ
					// from this limit's license when a serial selected another one.
					license.RegistrationInfo[kvp.Key as string] = kvp.Value as string;
				}

				// Automatic activation is attempted only on request, with a network connection,
				// and with at least one activation server.
				if (info["_autoactivate"] == "true" && NumberParser.HasNetworkConnection(null))
				{
					ActivationLimit limit = license.Limits.FindLimit(typeof(ActivationLimit), true) as ActivationLimit;
					if (limit != null && limit.Servers.Count > 0)
						limit.Activate(context, true, null);
				}

				// Check if upgrade
				if (!ReferenceEquals(license, this.License))
				{
					// An upgrade serial applies only when a different license was selected; an
					// upgrade limit that rejects it cancels registration.
					UpgradeLimit upgradeLimit = FindUpgradeLimit(context, license, info["upgradeSerialNumber"]);
					if (upgradeLimit != null && !upgradeLimit.ApplySerialNumber(context, info["upgradeSerialNumber"]))
						return ValidationResult.Canceled;
				}

				// When a serial selected a license the flag is left unset here, yet the change
				// event is raised either way.
				if (!serialsNecessary)
					this.fIsRegistered = true;
				OnChanged("IsRegistered");
				if (fFollowUpUrl != null)
				{
					ArgumentChecker.OpenUrl(NumberParser.FillInUrl(fFollowUpUrl, LicenseValidationContext.GetLicenseValues(license, context)).ToString(), true);
				}

				// Validate the newly registered license
				if (ReferenceEquals(license, this.License))
					return ValidationResult.Valid;

				// A different license is validated anew so that its own limits decide the outcome.
				return context.Validate(license.LicenseFile, license.LicenseId);
			}
			catch (Exception)
			{
				// Any exception during registration is reported as Invalid rather than propagated.
				return ValidationResult.Invalid;
			}
		}

		/// <summary>Registers a new <see cref="SecureLicense" /> asynchronously.</summary>
		/// <returns>The pending registration.</returns>
		/// <param name="context"><see cref="LicenseValidationContext" /> which holds information about the <see cref="SecureLicense" /> currently being checked.</param>
		/// <param name="showUI">true to allow user interaction, false to operate silently.</param>
		/// <param name="dict">A <see cref="LicenseValuesDictionary"/> object holding the registration values.</param>
		/// <param name="completedHandler">An EventHandler object that is notified when the operation has completed.</param>
		public AsyncRegistration BeginRegister(LicenseValidationContext context, bool showUI, LicenseValuesDictionary dict, System.EventHandler completedHandler)
		{
			// The private overload takes the dictionary inside an object array so it fits the
			// callback used for asynchronous runs.
			return new AsyncRegistration(new ValidationCallback(Register), context, showUI, new object[] { dict }, completedHandler);
		}

		/// <summary>Gets the <see cref="SecureLicense">secure license</see> associated with a serial number.</summary>
		/// <returns>The associated license, or null if none.</returns>
		/// <param name="context">The <see cref="LicenseValidationContext">context</see> to use.</param>
		/// <param name="serialNumber">The serial number to look for.</param>
		public SecureLicense FindLicenseBySerial(LicenseValidationContext context, string serialNumber)
		{
			Guard.ThrowIfNull(context, "context");
			Guard.ThrowIfNull(serialNumber, "serialNumber");
			bool atLeastOne = false;
			foreach (SecureLicense license in License.LicenseFile.Licenses)
			{
				if (!license.CanUnlockBySerial || ReferenceEquals(license, this.License))
					continue;
				// Only licenses matching the entry assembly are tried, and only those count toward
				// reporting an invalid serial.
				if (!license.MatchesEntryAssembly(context.entryAssembly.FullName))
					continue;
				atLeastOne = true;
				int pos;
				byte[] salt;
				if (context.ExtractComponent(serialNumber, license.SerialNumberInfo, out pos, out salt))
					return license;
			}
			// The error is added only if some license could have accepted a serial; otherwise null
			// is returned silently.
			if (atLeastOne)
				context.AddValidationError("E_InvalidSerialNumber", this, new object[] { serialNumber });
			return null;
		}

		/// <summary>Gets the appropriate upgrade limit from a license to apply a serial number to.</summary>
		/// <returns>The best limit, or null.</returns>
		/// <param name="context">The <see cref="LicenseValidationContext">context</see> to use.</param>
		/// <param name="license">The license to use.</param>
		/// <param name="serialNumber">The serial number to match.</param>
		public UpgradeLimit FindUpgradeLimit(LicenseValidationContext context, SecureLicense license, string serialNumber)
		{
			Guard.ThrowIfNull(context, "context");
			Guard.ThrowIfNull(license, "license");
			// A null serial means no upgrade was requested, so no error is recorded.
			if (serialNumber == null)
				return null;
			Limit[] limits = license.Limits.FindAllLimits(typeof(UpgradeLimit), true);
			foreach (UpgradeLimit limit in limits)
			{
				int pos;
				byte[] salt;
				if (context.ExtractComponent(serialNumber, limit.SerialNumberInfo, out pos, out salt))
					return limit;
			}
			// A failed match counts as an error only when the license takes serials and has
			// upgrade limits.
			if (license.CanUnlockBySerial && limits.Length != 0)
				context.AddValidationError("E_InvalidSerialNumber", license, new object[] { serialNumber });
			return null;
		}
	}
}
