/*
 * Holds the settings of a registration form and decides during license validation whether the user
 * must register, may be reminded later, or passes straight to the base limit. Property setters
 * call AssertWritable, skip unchanged values and raise OnPropertyChanged. The three collections
 * forward their change events through OnCollectionChanged, tagged with a property name.
 * WriteXmlContent and ReadXmlContent round-trip the settings as attributes plus Server, Custom,
 * Required and nested Limit elements; isRegistered and nextReminder are written only in the State
 * context. Register and BeginRegister both run RegisterCore, which may switch to another license
 * in the same file by serial number, stores the entered values, can activate and upgrade, then
 * validates the chosen license.
 */
using System;
using System.Text;
using System.Xml;
using System.Security.Cryptography;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	class RegistrationLimit : SuperFormLimit, IPurchaseLimit, IServerLimit 
	{
		bool isMandatory;
		int reminderPeriod;
		/// <summary>
		/// DateTime.MinValue means no reminder is scheduled. Validate compares this with
		/// context.Now, and it is written to XML only in the State context and only when it is not
		/// MinValue.
		/// </summary>
		DateTime nextReminder;		
		CustomRegistrationFieldCollection customFields;
		string followUpUrl;
		string privacyPolicyAddress;
		string purchaseUrl;
		UriCollection servers;
		bool canSkipServer;
		/// <summary>
		/// Zero is the default. It is written to XML only when greater than zero and read back as 0
		/// when the attribute is absent.
		/// </summary>
		int serverRetries;
		string logoResource;
		StringCollection requiredFields;
		string serialNumberMask;
		bool isRegistered;
		bool showActivationOption;
		/// <summary>
		/// Defaults to true in the constructor and drives both IsGui and GetLimitState. It is
		/// serialized only when false, so a missing attribute reads back as true.
		/// </summary>
		bool autoShowForm;

		/// <summary>
		/// Each collection is created before its handler is attached. The cast to
		/// WithEventsCollection exposes CollectionChanged, and each handler tags the event with its
		/// own name ("CustomFields", "RequiredFields", "Servers") so listeners can tell which
		/// collection changed.
		/// </summary>
		public RegistrationLimit() : base()
		{
			servers = new UriCollection ();
			nextReminder =DateTime.MinValue;
			autoShowForm =true;

			customFields =new CustomRegistrationFieldCollection ();
			((WithEventsCollection)customFields).CollectionChanged +=new CollectionChangedHandler (customFields_SetChanged);
            requiredFields = new StringCollection();
            ((WithEventsCollection)requiredFields).CollectionChanged += new CollectionChangedHandler(requiredFields_SetChanged);
			((WithEventsCollection)servers).CollectionChanged +=new CollectionChangedHandler (servers_SetChanged);
		}

		private void servers_SetChanged (object sender, CollectionChangedArgs e)
		{
			OnCollectionChanged (sender, "Servers", e);
		}

		private void requiredFields_SetChanged (object sender, CollectionChangedArgs e)
		{
			OnCollectionChanged (sender, "RequiredFields", e);
		}

		private void customFields_SetChanged (object sender, CollectionChangedArgs e)
		{
			OnCollectionChanged (sender, "CustomFields", e);
		}

		/// <summary>
		/// Indicates whether the user is required to register the software.
		/// </summary>
		public bool IsMandatory 
		{ 
			get { return isMandatory; }
			set 
			{
				AssertWritable ();
				if (isMandatory !=value)
				{
					isMandatory =value; 
					OnPropertyChanged ("IsMandatory");
				}
			}
		}
		
		/// <summary>
		/// Specifies the number of days between 'REMIND ME LATER' reminders.
		/// </summary>
		public int ReminderPeriod 
		{ 
			get { return reminderPeriod; }
			set
			{
				AssertWritable ();
				// Negative values are rejected before the comparison, so no field change or event
				// occurs. A period of zero makes UpdateReminder leave nextReminder untouched.
				Guard.ArgumentMinimum (value, 0, "ReminderPeriod");
				if (reminderPeriod !=value)
				{
					reminderPeriod =value; 
					OnPropertyChanged ("ReminderPeriod");
				}
			}
		}
				
		/// <summary>
		/// Specifies the custom fields to be collected on the registration form.
		/// </summary>
		public CustomRegistrationFieldCollection CustomFields
		{ 
			get { return customFields; }
		}
		
		/// <summary>
		/// Specifies a webpage to display after registration is completed.
		/// </summary>
		public string FollowUpUrl 
		{ 
			get { return followUpUrl; }
			set
			{
				AssertWritable ();
				if (followUpUrl !=value)
				{
					// The URL is checked only when the value actually changes. A rejected value
					// therefore leaves the field and listeners untouched, and the same pattern is
					// used by the other URL properties.
					UrlHelper.ValidateUrl (value, true);

					followUpUrl =value; 
					OnPropertyChanged ("FollowUpUrl");
				}
			}
		}

		/// <summary>
		/// Specifies the address of the privacy policy.
		/// </summary>
		public string PrivacyPolicyAddress 
		{ 
			get { return privacyPolicyAddress; }
			set
			{
				AssertWritable ();
				if (privacyPolicyAddress !=value)
				{
					UrlHelper.ValidateUrl (value, true);

					privacyPolicyAddress =value; 
					OnPropertyChanged ("PrivacyPolicyAddress");
				}
			}
		}


		/// <summary>
		/// Specifies a webpage for purchasing the product. The license may override this value.
		/// </summary>
		public string PurchaseUrl 
		{ 
			get { return purchaseUrl; }
			set
			{
				AssertWritable ();
				if (purchaseUrl !=value)
				{
					UrlHelper.ValidateUrl (value, true);

					purchaseUrl =value; 
					OnPropertyChanged ("PurchaseUrl");
				}
			}
		}

		/// <summary>
		/// A collection of servers to be contacted for activation.
		/// </summary>
		public UriCollection Servers
		{ 
			get { return servers; }
		}		

		/// <summary>
		/// Specifies whether the user may exit the activation dialog after 'ServerRetries' consecutive failures to connect to the server.
		/// </summary>
		public bool CanSkipServer
		{ 
			get { return canSkipServer; }
			set
			{
				AssertWritable ();
				if (canSkipServer !=value)
				{
					canSkipServer =value; 
					OnPropertyChanged ("CanSkipServer");
				}
			}
		}

		/// <summary>
		/// Specifies how many times the activation module should attempt to connect to the server before failing.
		/// </summary>
		public int ServerRetries
		{ 
			get { return serverRetries; }
			set
			{
				AssertWritable ();
				if (serverRetries !=value)
				{
					serverRetries =value; 
					OnPropertyChanged ("ServerRetries");
				}
			}
		}

		/// <summary>
		/// Specifies the file containing a logo to display at the top of the form. Specify a GIF or JPG file.
		/// </summary>
		public string LogoResource
		{ 
			get { return logoResource; }
			set
			{
				AssertWritable ();
				if (logoResource !=value)
				{
					UrlHelper.ValidateUrl (value, true);
					logoResource =value; 
					OnPropertyChanged ("LogoResource");
				}
			}
		}

		/// <summary>
		/// Specifies a collection of names that may be required for activation.
		/// </summary>
		public StringCollection RequiredFields
		{ 
			get { return requiredFields; }
		}

		/// <summary>
		/// Specifies an expression by which to prevalidate serial numbers.
		/// </summary>
		public string SerialNumberMask
		{ 
			get { return serialNumberMask; }
			set
			{
				AssertWritable ();
				if (serialNumberMask !=value)
				{
					serialNumberMask =value; 
					OnPropertyChanged ("SerialNumberMask");
				}
			}
		}

		public bool IsRegistered
		{ 
			get { return isRegistered; }
			set
			{
				AssertWritable ();
				if (isRegistered!=value)
				{
					isRegistered =value; 
					OnPropertyChanged ("IsRegistered");
				}
			}
		}

		public DateTime NextReminder
		{ 
			get { return nextReminder ; }
			set
			{
				AssertWritable ();
				if (nextReminder !=value)
				{
					nextReminder =value; 
					OnPropertyChanged ("NextReminder");
				}
			}
		}


		public bool ShowActivationOption
		{ 
			get { return showActivationOption ; }
			set
			{
				AssertWritable ();
				if (showActivationOption !=value)
				{
					showActivationOption =value; 
					OnPropertyChanged ("ShowActivationOption");
				}
			}
		}

		public override string Description
		{
			get 
			{
				return ErrorMessages.GetString ("M_RegistrationLimitDescription");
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
				// Whenever the form is set to show automatically the limit counts as needing a
				// GUI; otherwise the base class decides.
				if (autoShowForm)
					return true;
				
				return base.IsGui;
			}
		}

		public bool AutoShowForm
		{ 
			get { return autoShowForm; }
			set
			{
				AssertWritable ();
				if (autoShowForm !=value)
				{
					autoShowForm =value; 
					OnPropertyChanged ("AutoShowForm");
				}
			}		
		}

		protected internal override void Reset()
		{
			// The base state is reset first, then both collections are reset; the server list is
			// not reset here.
			base.Reset();

			customFields.Reset ();
            requiredFields.Reset();
		}
		
		/// <summary>
		/// Decision order: a registered limit passes to the base. Without windows, a mandatory
		/// limit fails with E_NotRegistered, and an optional one passes. With windows, an optional
		/// limit passes if the form was already shown or the reminder is still in the future.
		/// Example: optional, nextReminder after context.Now, so it goes to base.Validate. If
		/// autoShowForm is off, a mandatory limit fails and an optional one passes. All other cases
		/// fall through to the base.
		/// </summary>
		public override ValidationResult Validate(ValidationContext context)
		{
			if (isRegistered)
				return base.Validate (context);
			
			if (!context.CanShowWindows)
			{
				if (isMandatory)
					return context.ReportError ("E_NotRegistered", this);

				return base.Validate (context);
			}

			if (!isMandatory && ((FormShown) || (nextReminder > context.Now)))
				return base.Validate (context);
			
			if (!autoShowForm)
			{
				if (!isMandatory)
					return base.Validate (context);

				return context.ReportError ("E_NotRegistered", this);
			}
			return base.Validate (context);
		}

		public override EvaluationResult GetLimitState(ValidationContext context)
		{
			// ShowForm is returned whenever the limit is unregistered and auto-show is on,
			// regardless of isMandatory or the reminder date.
			if (!isRegistered && autoShowForm)
				return EvaluationResult.ShowForm;

			return base.GetLimitState (context);
		}

		/// <summary>
		/// All attributes are written before base.WriteXmlContent and the child elements, because
		/// XmlWriter accepts attributes only right after the start tag. Default values (false, 0,
		/// null, MinValue) are omitted, and ReadXmlContent restores them from its fallbacks.
		/// </summary>
		protected override bool WriteXmlContent(XmlWriter writer, SerializationContext context)
		{
			if (context == SerializationContext.State && isRegistered)
				writer.WriteAttributeString ("isRegistered", "true");

			if (isMandatory)
				writer.WriteAttributeString ("isMandatory", "true");

			if (showActivationOption)
				writer.WriteAttributeString ("showActivationOption", "true");

			if (canSkipServer)
				writer.WriteAttributeString ("canSkipServer", "true");

			if (serverRetries > 0)
				writer.WriteAttributeString ("serverRetries", serverRetries.ToString());

            if (!autoShowForm)
				writer.WriteAttributeString ("autoShowForm", "false");

			if (reminderPeriod > 0)
				writer.WriteAttributeString ("reminderPeriod", reminderPeriod.ToString());

			if (context == SerializationContext.State && nextReminder != DateTime.MinValue)
				writer.WriteAttributeString ("nextReminder", LicenseEnvironment.FormatDate (nextReminder));

			if (serialNumberMask != null)
				writer.WriteAttributeString ("serialNumberMask", serialNumberMask);
			
			if (purchaseUrl != null)
				writer.WriteAttributeString ("purchaseUrl", LicenseEnvironment.EncodeUrl (purchaseUrl));

			if (followUpUrl != null)
				writer.WriteAttributeString ("followUpUrl", LicenseEnvironment.EncodeUrl (followUpUrl));

			if (privacyPolicyAddress != null)
				writer.WriteAttributeString ("privacyPolicyAddress", LicenseEnvironment.EncodeUrl (privacyPolicyAddress));

			if (logoResource != null)
				writer.WriteAttributeString ("logoResource", LicenseEnvironment.EncodeUrl (logoResource));
			
			// If the base content fails, writing stops before any child elements and false is
			// returned.
			if (!base.WriteXmlContent(writer, context))
				return false;

			if (requiredFields.Count > 0)
				requiredFields.WriteItems(writer, null, "Required", "field");

			// Each custom field becomes a Custom element holding its name, optional display name
			// and the enum's integer value as type. The customType attribute is written only for
			// the Custom field type. A field with a null name makes the method return false at
			// that point.
			foreach (CustomRegistrationField field in customFields)
			{
				writer.WriteStartElement ("Custom");

				if (field.Name == null)
					return false;

				writer.WriteAttributeString ("field", field.Name);

				if (field.DisplayName != null)
					writer.WriteAttributeString ("displayName", field.DisplayName);
				
				writer.WriteAttributeString ("type", ((int)field.FieldType).ToString());
			
				if (field.CustomTypeName != null && field.FieldType == CustomFieldType.Custom)
					writer.WriteAttributeString ("customType", field.CustomTypeName);
				
				writer.WriteEndElement();
			}

			// URLs are encoded on write and decoded in ReadXmlContent, so both sides must use the
			// LicenseEnvironment pair.
			foreach (string server in servers)
			{
				writer.WriteStartElement ("Server");
				writer.WriteAttributeString ("address", LicenseEnvironment.EncodeUrl (server));
				writer.WriteEndElement();
			}
			return true;
		}

		/// <summary>
		/// Every attribute is reset to its default when absent, so reading fully replaces the
		/// previous state rather than merging into it. The collections are cleared before children
		/// are added. Attributes are read while the reader is still on the limit element, before
		/// base.ReadXmlContent and before any Read call moves it away.
		/// </summary>
		protected override bool ReadXmlContent(XmlReader reader)
		{
			servers.Clear();
			string val;
			if ((val = reader.GetAttribute("canSkipServer")) == "true")
                canSkipServer = true;
			else
				canSkipServer = false;
			
			if ((val = reader.GetAttribute("serverRetries")) != null)
				serverRetries = LicenseEnvironment.ParseInt (val);
			else
				serverRetries =0;
			
			customFields.Clear();
			requiredFields.Clear();

			if ((val = reader.GetAttribute("isMandatory")) == "true")
				isMandatory = true;
			else
				isMandatory = false;

			// Only the literal "false" turns auto-show off; a missing attribute or any other value
			// keeps it on.
			if ((val = reader.GetAttribute("autoShowForm")) != "false")
				autoShowForm = true;
			else
				autoShowForm = false;

			if ((val = reader.GetAttribute("isRegistered")) == "true")
				isRegistered = true;
			else
				isRegistered = false;

			serialNumberMask =reader.GetAttribute ("serialNumberMask");

			if ((val = reader.GetAttribute("showActivationOption")) == "true")
				showActivationOption = true;
			else
				showActivationOption = false;

			if ((val =reader.GetAttribute("reminderPeriod")) != null)
				reminderPeriod = LicenseEnvironment.ParseInt (val);
			else
				reminderPeriod =0;

			if ((val =reader.GetAttribute("nextReminder")) != null)
				nextReminder = LicenseEnvironment.ParseDate (val);
			else
				nextReminder =DateTime.MinValue;
			
			purchaseUrl =LicenseEnvironment.DecodeUrl (reader.GetAttribute("purchaseUrl"));
			followUpUrl =LicenseEnvironment.DecodeUrl (reader.GetAttribute("followUpUrl"));
			privacyPolicyAddress =LicenseEnvironment.DecodeUrl (reader.GetAttribute("privacyPolicyAddress"));
			logoResource =LicenseEnvironment.DecodeUrl (reader.GetAttribute("logoResource"));

			if (!base.ReadXmlContent(reader))
				return false;

			// An empty limit element has no children, so it is consumed and parsing ends
			// successfully.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			
			// Move past limit tag
			reader.Read();

			// Child elements are dispatched by name until a non-start node is reached; that node
			// is consumed and the loop ends.
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Server":
							// A Server element without an address, or a Custom element without a
							// field or type, aborts the whole read with false.
							if ((val = reader.GetAttribute("address")) == null)
								return false;

							servers.AddItem (LicenseEnvironment.DecodeUrl (val));
							reader.Read();
							break;

						case "Custom":
							string field;
							if ((field = reader.GetAttribute("field")) == null)
								return false;
							
							string name =reader.GetAttribute ("displayName");

							if ((val = reader.GetAttribute("type")) == null)
								return false;

							string customTypeName = reader.GetAttribute("customType");
							
							// The type attribute is parsed as an integer and cast straight to
							// CustomFieldType.
							customFields.AddField (new CustomRegistrationField (field, name, (CustomFieldType)LicenseEnvironment.ParseInt (val), customTypeName));

							reader.Read();
							break;

						case "Required":
							requiredFields.ReadItems (reader, null, "Required", "field", false);
							break;

						case "Limit":
							// Nested limits go through ReadChildLimit, and a failure there fails
							// this read.
							if (!ReadChildLimit (reader))
								return false;
							break;

						default:
							// Unknown elements are skipped whole, including their children, so
							// newer content does not break reading.
							reader.Skip ();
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
		/// A mandatory limit refuses to be postponed and returns false with no change. Otherwise,
		/// with a positive period, the next reminder is set that many days after context.Now.
		/// Example: a period of 7 sets it a week ahead, and Validate passes through until then.
		/// With a period of 0 the method returns true without scheduling anything.
		/// </summary>
		public virtual bool UpdateReminder (ValidationContext context)
		{
			if (isMandatory)
				return false;

			if (reminderPeriod > 0)
			{
				nextReminder =context.Now.AddDays (reminderPeriod);
				OnPropertyChanged ("NextReminder");
			}

			return true;
		}
		
		/// <summary>
		/// A mandatory limit returns false and cannot be marked registered this way. Otherwise the
		/// flag is set directly and the change event is raised.
		/// </summary>
		public virtual bool MarkRegistered (ValidationContext context)
		{
			if (isMandatory)
				return false;

			isRegistered =true;
			OnPropertyChanged ("IsRegistered");
			return true;
		}

		/// <summary>
		/// The values are wrapped in an object array so this call shares RegisterCore's shape with
		/// the ActivationCallback used by BeginRegister.
		/// </summary>
		public ValidationResult Register (ValidationContext context, bool autoActivate, LicenseValuesDictionary values)
		{
			return this.RegisterCore (context, autoActivate, new object [] { values });
		}

		/// <summary>
		/// Any exception thrown during registration is turned into ValidationResult.Invalid, and
		/// Canceled is returned when the serial or upgrade serial does not apply.
		/// </summary>
		private ValidationResult RegisterCore (ValidationContext context, bool autoActivate, object [] args)
		{
			try
			{
				bool serialRequired =false; 

				SecureLicense license =License;
				LicenseValuesDictionary values =args[0] as LicenseValuesDictionary;
				
				ValidationRecord serialRecord = new ValidationRecord ("E_CouldNotRegister", this, null, ErrorSeverity.Normal);
				
				// A serial number is required as soon as any other license in the same file can be
				// unlocked by serial.
				foreach (SecureLicense match in License.LicenseFile.Licenses)
				{
					if (match != License && match.CanUnlockBySerial)
					{
						serialRequired =true;
						break;
					}
				}

				if (serialRequired)
				{
                    string serial = values["serialNumber"];

					// FindSerialLicense reports E_InvalidSerialNumber itself when candidates exist
					// but none accepts the serial. A null result or a failed unlock cancels
					// registration.
					license =FindSerialLicense (context, serial);
					if (license == null || !license.UnlockBySerial (context, serial))
						return ValidationResult.Canceled;
				}

                // Every entry of the entered values is copied into the registration info of the
                // chosen license, which may be the other, serial-unlocked license rather than this
                // one.
                foreach (System.Collections.DictionaryEntry entry in values)
                {
                    license.RegistrationInfo[entry.Key as string] = entry.Value as string;
                }

				// Activation is attempted only when the values contain "_autoactivate" equal to
				// "true", the network is available, and the license has an ActivationLimit with at
				// least one server.
				if (values ["_autoactivate"] == "true" && LicenseEnvironment.IsNetworkAvailable (null))
				{
					ActivationLimit limit = license.Limits.FindLimit(typeof(ActivationLimit), true) as ActivationLimit;

					if (limit != null && limit.Servers.Count > 0)
						limit.ActivateProfile (context, true, null);
				}
			
				// An upgrade serial is applied only when registration switched to another license.
				// If no upgrade limit matches, registration continues; if one matches but rejects
				// the serial, the result is Canceled.
				if (license != License)
				{
                    UpgradeLimit upgrade = this.FindUpgradeLimit(context, license, values["upgradeSerialNumber"]);
					if (upgrade != null && !upgrade.TrySetSerialNumber (context, values["upgradeSerialNumber"]))
						return ValidationResult.Canceled;
				}
				
				// In the serial path this limit's flag is left as is, but the IsRegistered change
				// event is raised in both paths.
				if (!serialRequired)
					isRegistered =true; 

				OnPropertyChanged ("IsRegistered");
			
				// The follow-up URL is expanded with the chosen license's values before it is
				// opened.
				if (followUpUrl != null)
					UrlHelper.OpenUrl (LicenseEnvironment.ExpandUrl (followUpUrl, LicenseSession.GetLicenseValues (license, context)).ToString(), true);

				// When registration stayed on this license it is simply Valid. Otherwise the other
				// license is validated through the context, and its result is returned.
				return license == License ? ValidationResult.Valid :  context.ValidateLicense (license.LicenseFile, license.LicenseId);
			}
			catch (Exception)
			{
				return ValidationResult.Invalid;
			}
		}

		public ActivationAsyncResult BeginRegister (ValidationContext context, bool sendRegistrationReminders, LicenseValuesDictionary authenticationValues, EventHandler handler)
		{
			// This is the asynchronous counterpart of Register: it wraps the values the same way
			// and hands RegisterCore to ActivationAsyncResult as the callback.
			return new ActivationAsyncResult (new ActivationCallback (this.RegisterCore), context, sendRegistrationReminders, new object [] { authenticationValues }, handler);
		}

		/// <summary>
		/// Candidates are the other licenses in this file that can unlock by serial and match the
		/// licensed type's full name. The first whose serial info validates the number is returned.
		/// An error is reported only if at least one candidate was seen; with no candidates the
		/// result is null and nothing is reported.
		/// </summary>
		public SecureLicense FindSerialLicense (ValidationContext context, string serialNumber)
		{
			Guard.ArgumentNotNull (context, "context");
			Guard.ArgumentNotNull (serialNumber, "serialNumber");
			
			bool found =false;

			foreach (SecureLicense match in License.LicenseFile.Licenses)
			{
				int unlockSerialType;
				byte [] data;

				if (!match.CanUnlockBySerial || match == License || !match.MatchesType (context.LicensedType.FullName))
					continue;

				found =true;
				if (context.ValidateSerialNumber (serialNumber, match.SerialNumberInfo, out unlockSerialType, out data))
					return match;
			}

			if (found)
				context.ReportError ("E_InvalidSerialNumber", this, serialNumber);

			return null;
		}

		public UpgradeLimit FindUpgradeLimit (ValidationContext context, SecureLicense license, string serialNumber)
		{
			Guard.ArgumentNotNull (context, "context");
			Guard.ArgumentNotNull (license, "license");
			
			// A null upgrade serial is not an error: it simply means no upgrade, so null is
			// returned without reporting.
			if (serialNumber == null)
				return null;

			Limit [] limits =license.Limits.FindLimits (typeof (UpgradeLimit), true);

			foreach (UpgradeLimit limit in limits)
			{
				int unlockSerialType;
				byte [] data;

				if (context.ValidateSerialNumber (serialNumber, limit.SerialNumberInfo, out unlockSerialType, out data))
					return limit;
			}

			// The invalid-serial error is reported only when the license can unlock by serial and
			// has at least one upgrade limit, so licenses without upgrades return null silently.
			if (license.CanUnlockBySerial && limits.Length > 0)
				context.ReportError ("E_InvalidSerialNumber", license, serialNumber);

			return null;
		}
	}
}
