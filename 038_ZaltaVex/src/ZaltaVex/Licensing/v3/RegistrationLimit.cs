/*
 * Keeps a license from being fully usable until the user registers, and keeps the settings for
 * that registration. Validate decides whether an unregistered license fails. Register, directly or
 * through BeginRegister, copies submitted values into a license's registration info, and may first
 * switch to another license in the same file that a serial number unlocks. Each setter calls
 * EnsureWritable and raises OnChanged only when the value actually differs, and the constructor
 * forwards edits inside the collections under their property names. WriteAttributes and
 * ReadAttributes persist the state as XML. CustomRegistrationField describes one extra form field,
 * and CustomRegistrationFieldCollection holds those fields and looks them up by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Resources;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	class RegistrationLimit : SuperFormLimit, IPurchaseLimit, IServerLimit
    {
		/// <summary>
		/// When true, ScheduleReminder and MarkRegistered refuse to act, and Validate can return
		/// E_NotRegistered.
		/// </summary>
		private bool mandatory = false;
		/// <summary>
		/// Reminder period in days, used by ScheduleReminder through AddDays; 0 means no reminder
		/// date is scheduled and nothing is written.
		/// </summary>
		private int timeout = 0;
		private CustomRegistrationFieldCollection customFields;
		private string followUpUrl;
		private string privacyPolicyAddress;
		private string purchaseUrl;
		private bool canSkip = false;
		/// <summary>
		/// Persisted only when greater than 0, so 0 is the value restored when the attribute is
		/// absent.
		/// </summary>
		private int serverRetries = 0;
		private string logoResource;
		/// <summary>
		/// Created inline, while the other two collections are created in the constructor; the
		/// constructor still hooks its Changed event.
		/// </summary>
		private UriCollection servers = new UriCollection();
		private StringCollection requiredFields;
		private string serialNumberMask;
		/// <summary>
		/// Runtime state: WriteAttributes stores it only when saving to ConnectionState.Cache.
		/// </summary>
		private bool isRegistered = false;
		/// <summary>
		/// DateTime.MinValue means no reminder is pending; like isRegistered, it is saved only to
		/// the cache.
		/// </summary>
		private DateTime nextReminder = DateTime.MinValue;
		private bool showActivationOption = false;
		/// <summary>
		/// Defaults to true, is written only as "false", and is read back as true for any other
		/// attribute value.
		/// </summary>
		private bool showFormAutomatically = true;

		/// <summary>
		/// Hooking the collections' Changed events lets edits inside them surface through OnChanged
		/// as "CustomFields", "RequiredFields" or "Servers".
		/// </summary>
		public RegistrationLimit()
		{
			customFields = new CustomRegistrationFieldCollection();
			customFields.Changed += new ExpirationHandler(customFields_Changed);
			requiredFields = new StringCollection();
			requiredFields.Changed += new ExpirationHandler(requiredFields_Changed);
			servers.Changed += new ExpirationHandler(servers_Changed);
		}

		void servers_Changed(object sender, ChangedEventArgs e)
		{
			OnChanged(sender, "Servers", e);
		}

		void requiredFields_Changed(object sender, ChangedEventArgs e)
		{
			OnChanged(sender, "RequiredFields", e);
		}

		void customFields_Changed(object sender, ChangedEventArgs e)
		{
			OnChanged(sender, "CustomFields", e);
		}

		/// <summary>
		/// Determines whether the registration form must be shown before the license can be used.
		/// </summary>
		public bool IsMandatory
		{
			get
			{
				return mandatory;
			}
			set
			{
				// Checked before the comparison, so the writability check applies even when the
				// assigned value is unchanged.
				EnsureWritable();

				if (mandatory != value)
				{
					mandatory = value;
					OnChanged("IsMandatory");
				}
			}
		}

		public int ReminderPeriod
		{
			get
			{
				return timeout;
			}
			set
			{
				EnsureWritable();
				// Range check with a lower bound of 0, done before the value is compared or
				// stored.
				ArgumentChecker.CheckArgumentRange(value, 0, "ReminderPeriod");

				if (timeout != value)
				{
					timeout = value;
					OnChanged("ReminderPeriod");
				}
			}
		}

		public CustomRegistrationFieldCollection CustomFields
		{
			get
			{
				return customFields;            
			}
		}

		public string FollowUpUrl
		{
			get
			{
				return followUpUrl;
			}
			set
			{
				EnsureWritable();
				if (followUpUrl != value)
				{
					// The URL is validated only when it differs from the current value, and before
					// it is stored.
					ResourceChecker.CheckUrlString(value, true);
					followUpUrl = value;
					OnChanged("FollowUpUrl");
				}
			}
		}

		public string PrivacyPolicyAddress
		{
			get
			{
				return privacyPolicyAddress;
			}
			set
			{
				EnsureWritable();
				if (privacyPolicyAddress != value)
				{
					ResourceChecker.CheckUrlString(value, true);
					privacyPolicyAddress = value;
					OnChanged("PrivacyPolicyAddress");
				}
			}
		}

		public string PurchaseUrl
		{
			get
			{
				return purchaseUrl;
			}
			set
			{
				EnsureWritable();
                if (purchaseUrl != value)
				{
					ResourceChecker.CheckUrlString(value, true);
					purchaseUrl = value;
					OnChanged("PurchaseUrl");
				}
			}
		}

		public UriCollection Servers
		{
			get
			{
				return servers;
			}
		}

		public bool CanSkipServer
		{
			get
			{
				return canSkip;
			}
			set
			{
				EnsureWritable();

				if (canSkip != value)
				{
					canSkip = value;
					OnChanged("CanSkipServer");
				}
			}
		}

		public int ServerRetries
		{
			get
			{
				return serverRetries;
			}
			set
			{
				EnsureWritable();
                if (serverRetries != value)
				{
					serverRetries = value;
					OnChanged("ServerRetries");
				}
			}
		}

		public string LogoResource
		{
			get
			{
				return logoResource;
			}
			set
			{
				EnsureWritable();
				if (logoResource != value)
				{
					ResourceChecker.CheckUrlString(value, true);
					logoResource = value;
					OnChanged("LogoResource");
				}
			}
		}

		public StringCollection RequiredFields
		{
			get
			{
				return requiredFields;
			}
		}

		public string SerialNumberMask
		{
			get
			{
				return serialNumberMask;
			}
			set
			{
				EnsureWritable();
				if (serialNumberMask != value)
				{
					serialNumberMask = value;
					OnChanged("SerialNumberMask");
				}
			}
		}

		public bool IsRegistered
		{
			get
			{
				return isRegistered;
			}
			set
			{
				EnsureWritable();
				if (isRegistered != value)
				{
					isRegistered = value;
					OnChanged("IsRegistered");
				}
			}
		}

		public DateTime NextReminder
		{
			get
			{
				return nextReminder;
			}
			set
			{
				EnsureWritable();
				if (nextReminder != value)
				{
					nextReminder = value;
					OnChanged("NextReminder");
				}
			}
		}

		public bool ShowActivationOption
		{
			get
			{
				return showActivationOption;
			}
			set
			{
				EnsureWritable();
				if (showActivationOption != value)
				{
					showActivationOption = value;
					OnChanged("ShowActivationOption");
				}
			}
		}

		public override string Description
		{
			get 
			{
				return LocalizedStrings.GetString("M_RegistrationLimitDescription");
			}
		}

		public override string Name
		{
			get 
			{
				return "Registration";
			}
		}

		/// <summary>
		/// Automatic form display alone makes the limit a GUI limit; otherwise the base class
		/// decides.
		/// </summary>
		public override bool IsGui
		{
			get 
			{
				if (showFormAutomatically)
					return true;
				return base.IsGui;
			}
		}

		public bool AutoShowForm
		{
			get
			{
				return showFormAutomatically;
			}
			set
			{
				EnsureWritable();
				if (showFormAutomatically != value)
				{
					showFormAutomatically = value;
					OnChanged("AutoShowForm");
				}
			}
		}

		/// <summary>
		/// Passes the clearing on to both owned collections after the base class has done its own.
		/// </summary>
		protected internal override void ClearCollections()
		{
 			base.ClearCollections();

			customFields.ClearCollections();
			requiredFields.ClearCollections();
		}

		/// <summary>
		/// Trace: registered goes straight to base. Unregistered, not activated and mandatory gives
		/// E_NotRegistered. Unregistered and activated but optional passes once the form was shown
		/// or nextReminder is still in the future. After that, AutoShowForm false with mandatory
		/// gives E_NotRegistered, while AutoShowForm true always falls through to base.
		/// </summary>
		public override ValidationResult Validate(LicenseContext context)
		{
			if (isRegistered)
				return base.Validate(context);

			if (!context.Activated)
			{
				if (mandatory)
					return context.CreateValidationResultFromResourceString("E_NotRegistered", this);
				return base.Validate(context);
			}

			// Reminder dates and an already shown form excuse only optional registration, never
			// mandatory.
			if (!mandatory)
			{
				if (FormShown)
					return base.Validate(context);

				if (nextReminder > context.Now)
					return base.Validate(context);
			}

			// Without automatic display nothing will prompt the user, so a mandatory registration
			// fails here and an optional one passes.
			if (!showFormAutomatically)
			{
				if (!mandatory)
					return base.Validate(context);
				return context.CreateValidationResultFromResourceString("E_NotRegistered", this);
			}

			return base.Validate(context);
		}

		/// <summary>
		/// An unregistered limit with automatic display asks for Orientation.Server; all other
		/// cases use the base mode.
		/// </summary>
		public override Orientation GetFormMode(LicenseContext context)
		{
			if (!isRegistered && showFormAutomatically)
				return Orientation.Server;

			return base.GetFormMode (context);
		}

		/// <summary>
		/// Scalar attributes are written only when they differ from the defaults that
		/// ReadAttributes restores for missing attributes, so a round trip keeps every value. Child
		/// elements follow the base attributes in this order: Required, Custom, Server. The method
		/// returns false if the base write fails or a custom field has no name.
		/// </summary>
		protected override bool WriteAttributes(XmlWriter writer, ConnectionState saveTo)
		{
			if (saveTo == ConnectionState.Cache && isRegistered)
				writer.WriteAttributeString("isRegistered", "true");
			if (mandatory)
				writer.WriteAttributeString("isMandatory", "true");
			if (showActivationOption)
				writer.WriteAttributeString("showActivationOption", "true");
			if (canSkip)
				writer.WriteAttributeString("canSkipServer", "true");
			if (serverRetries > 0)
				writer.WriteAttributeString("serverRetries", serverRetries.ToString());
			if (!showFormAutomatically)
				writer.WriteAttributeString("autoShowForm", "false");
			if (timeout > 0)
				writer.WriteAttributeString("reminderPeriod", timeout.ToString());
			if (saveTo == ConnectionState.Cache && nextReminder != DateTime.MinValue)
				writer.WriteAttributeString("nextReminder", ValueConverter.FormatDate(nextReminder));
			if (serialNumberMask != null)
				writer.WriteAttributeString("serialNumberMask", serialNumberMask);
			if (purchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", ValueConverter.ConvertToString(purchaseUrl));
			if (followUpUrl != null)
				writer.WriteAttributeString("followUpUrl", ValueConverter.ConvertToString(followUpUrl));
			if (privacyPolicyAddress != null)
				writer.WriteAttributeString("privacyPolicyAddress", ValueConverter.ConvertToString(privacyPolicyAddress));
			if (logoResource != null)
				writer.WriteAttributeString("logoResource", ValueConverter.ConvertToString(logoResource));

			if (!base.WriteAttributes(writer, saveTo))
				return false;

			if (requiredFields.Count > 0)
				requiredFields.Write(writer, null, "Required", "field");

			foreach (CustomRegistrationField field in customFields)
			{
				writer.WriteStartElement("Custom");
				if (field.Name == null)
					return false;
				writer.WriteAttributeString("field", field.Name);
				if (field.DisplayName != null)
					writer.WriteAttributeString("displayName", field.DisplayName);
				// The field type is stored as its integer value, and ReadAttributes casts it back.
				writer.WriteAttributeString("type", ((int)field.FieldType).ToString());
				// A custom type name is kept only for fields whose type is CustomFieldType.Custom.
				if (field.CustomTypeName != null && field.FieldType == CustomFieldType.Custom)
					writer.WriteAttributeString("customType", field.CustomTypeName);
				writer.WriteEndElement();
			}

			foreach (string server in servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", ValueConverter.ConvertToString(server));
				writer.WriteEndElement();
			}

			return true;
		}

		/// <summary>
		/// Every field and collection is reset first, so attributes that are absent fall back to
		/// defaults; for example, a missing autoShowForm gives true and a missing reminderPeriod
		/// gives 0.
		/// </summary>
		protected override bool ReadAttributes(XmlReader reader)
		{
			servers.Clear();
			canSkip = reader.GetAttribute("canSkipServer") == "true";
			string value = reader.GetAttribute("serverRetries");
			if (value != null)
				serverRetries = ValueConverter.ConvertToInt32(value);
			else
				serverRetries = 0;
			customFields.Clear();
			requiredFields.Clear();
			mandatory = reader.GetAttribute("isMandatory") == "true";
			showFormAutomatically = reader.GetAttribute("autoShowForm") != "false";
			isRegistered = reader.GetAttribute("isRegistered") == "true";
			serialNumberMask = reader.GetAttribute("serialNumberMask");
			showActivationOption = reader.GetAttribute("showActivationOption") == "true";
			value = reader.GetAttribute("reminderPeriod");
			if (value != null)
				timeout = ValueConverter.ConvertToInt32(value);
			else
				timeout = 0;
			value = reader.GetAttribute("nextReminder");
			if (value != null)
				nextReminder = ValueConverter.ParseDate(value);
			else
				nextReminder = DateTime.MinValue;
			purchaseUrl = ValueConverter.ConvertFromString(reader.GetAttribute("purchaseUrl"));
			followUpUrl = ValueConverter.ConvertFromString(reader.GetAttribute("followUpUrl"));
			privacyPolicyAddress = ValueConverter.ConvertFromString(reader.GetAttribute("privacyPolicyAddress"));
			logoResource = ValueConverter.ConvertFromString(reader.GetAttribute("logoResource"));

			if (!base.ReadAttributes(reader))
				return false;

			// An empty element has no children, so the reader moves past it and the read succeeds.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			// Children are read until the first node that is not a start element, normally the
			// closing tag; that node is consumed and the loop ends.
			reader.Read();
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Server":
							value = reader.GetAttribute("address");
							// A Server without an address fails the whole read, as does a Custom
							// element without a field or type attribute.
							if (value == null)
								return false;
							servers.Add(ValueConverter.ConvertFromString(value));
							reader.Read();
							break;
						case "Custom":
							string field = reader.GetAttribute("field");
							if (field == null)
								return false;
							string displayName = reader.GetAttribute("displayName");
							value = reader.GetAttribute("type");
							if (value == null)
								return false;
							string customType = reader.GetAttribute("customType");
							customFields.AddField(new CustomRegistrationField(field, displayName, 
								(CustomFieldType)ValueConverter.ConvertToInt32(value), customType));
							reader.Read();
							break;
						case "Required":
							requiredFields.Read(reader, null, "Required", "field", false);
							break;
						case "Limit":
							// A nested Limit element is handed to ReadChildLimit, and its failure
							// fails this read.
							if (ReadChildLimit(reader))
								continue;
							else
								return false;
						default:
							// Unknown elements are skipped together with their subtree, which
							// keeps reading tolerant of extra content.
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
		/// Example: timeout 7 and context.Now on day D set nextReminder to D plus 7 days. With
		/// timeout 0 the method returns true and changes nothing, and a mandatory limit returns
		/// false.
		/// </summary>
		public virtual bool ScheduleReminder(LicenseContext context)
		{
			if (mandatory)
				return false;

			if (timeout > 0)
			{
				nextReminder = context.Now.AddDays(timeout);
				OnChanged("NextReminder");
			}

			return true;
		}

		/// <summary>
		/// Optional registration only; a mandatory limit returns false and stays unregistered.
		/// </summary>
		public virtual bool MarkRegistered(LicenseContext context)
		{
			if (mandatory)
				return false;

			isRegistered = true;
			OnChanged("IsRegistered");

			return true;
		}

		public ValidationResult Register(LicenseContext context, bool showErrors, LicenseValuesDictionary values)
		{
			return RegisterCore(context, showErrors, new object[] { values });
		}

		/// <summary>
		/// If another license in the same file can unlock by serial, the submitted "serialNumber"
		/// chooses the target license and must begin server registration, or the result is
		/// Canceled. The values then go into the target's RegistrationInfo. When the target is
		/// another license, a matching upgrade serial is applied. Any exception turns into
		/// ValidationResult.Invalid.
		/// </summary>
		private ValidationResult RegisterCore(LicenseContext context, bool showErrors, object[] args)
		{
			bool missingServer;
			SecureLicense license;
			LicenseValuesDictionary valuesDict;
			string serialNumber;
			ActivationLimit al;
			UpgradeLimit ul;

			try
			{
				missingServer = false;
				license = License;
				valuesDict = args[0] as LicenseValuesDictionary;

				foreach (SecureLicense l2 in License.LicenseFile.Licenses)
				{
					// The current license is excluded, so one other serial-unlockable license is
					// enough to switch to the serial path.
					if (!object.ReferenceEquals(l2, License) && l2.CanUnlockBySerial)
					{
						missingServer = true;
						break;
					}
				}
				if (missingServer)
				{
					serialNumber = valuesDict["serialNumber"];
					license = FindSerialLicense(context, serialNumber);
					if (license == null || !license.RegisterWithServerBegin(context, serialNumber))
						return ValidationResult.Canceled;
				}

				// Keys and values are cast with "as", so entries that are not strings are stored
				// as null.
				foreach (DictionaryEntry entry in valuesDict)
					license.RegistrationInfo[entry.Key as string] = entry.Value as string;

				// Auto activation runs only when "_autoactivate" is "true" and Is64BitOS reports
				// true, and only if an ActivationLimit with at least one server exists.
				if (valuesDict["_autoactivate"] == "true" && ValueConverter.Is64BitOS(null))
				{
					al = license.Limits.LimitGet(typeof(ActivationLimit), true) as ActivationLimit;
					if (al != null && al.Servers.Count > 0)
						al.IsLimitReachedSync(context, true, null);
				}
				if (object.ReferenceEquals(license, License) == false)
				{
					ul = this.FindUpgradeLimit(context, license, valuesDict["upgradeSerialNumber"]);
					if (ul != null && !ul.ApplyUpgrade(context, valuesDict["upgradeSerialNumber"]))
						return ValidationResult.Canceled;
				}

				// This limit is marked registered only when registration stayed on its own
				// license; the change notification is raised in both cases.
				if (!missingServer)
					isRegistered = true;
				OnChanged("IsRegistered");

				if (followUpUrl != null)
					ResourceChecker.NavigateToUrl(ValueConverter.ConvertToString(followUpUrl, LicenseContext.GetLicenseFormatArgs(license, context)).ToString(), true);

				// On the license's own path the result is Valid; otherwise the outcome comes from
				// reloading the registration limit of the target license.
				return (object.ReferenceEquals(license, License) ? ValidationResult.Valid : context.ReloadRegistrationLimitFromFile(license.LicenseFile, license.LicenseId));
			}
			catch (Exception)
			{
				return ValidationResult.Invalid;
			}
		}

		/// <summary>
		/// Wraps RegisterCore in an ExtensionForm together with the callback, packing the values
		/// into the same single-element argument array that Register uses.
		/// </summary>
		public ExtensionForm BeginRegister(LicenseContext context, bool showErrors, LicenseValuesDictionary values, EventHandler callback)
		{
			ValidationHandler proc = new ValidationHandler(RegisterCore);

			return new ExtensionForm(proc, context, showErrors, new object[] { values }, callback);
		}

		/// <summary>
		/// Candidates are other licenses in this file that can unlock by serial and contain a
		/// public key for the licensed type's full name. The first whose SerialNumberInfo accepts
		/// the serial's signature is returned. If there were candidates but none matched, an
		/// E_InvalidSerialNumber result is created, and null is returned in either case.
		/// </summary>
		public SecureLicense FindSerialLicense(LicenseContext context, string serialNumber)
		{
			ArgumentChecker.CheckArgumentNull(context, "context");
			ArgumentChecker.CheckArgumentNull(serialNumber, "serialNumber");

			bool hadSerialNumbers = false;
			int serialType;
			byte[] serialLicenseId;

			foreach (SecureLicense license in License.LicenseFile.Licenses)
			{
				if (license.CanUnlockBySerial && !object.ReferenceEquals(license, this.License) && license.ContainsPublicKey(context.LicensedType.FullName))
				{
					hadSerialNumbers = true;
					if (context.IsValidSerialSignature(serialNumber, license.SerialNumberInfo, out serialType, out serialLicenseId))
						return license;
				}
			}

			if (hadSerialNumbers)
				context.CreateValidationResultFromResourceString("E_InvalidSerialNumber", this, serialNumber);

			return null;
		}

		/// <summary>
		/// A null serial returns null at once. Otherwise this returns the first UpgradeLimit on the
		/// license whose SerialNumberInfo accepts the serial. A failed match creates
		/// E_InvalidSerialNumber only if the license can unlock by serial and has upgrade limits.
		/// </summary>
		public UpgradeLimit FindUpgradeLimit(LicenseContext context, SecureLicense license, string serialNumber)
		{
			ArgumentChecker.CheckArgumentNull(context, "context");
			ArgumentChecker.CheckArgumentNull(license, "license");

			if (serialNumber == null)
				return null;

			Limit[] limits = license.Limits.LimitsGetAll(typeof(UpgradeLimit), true);
			int serialType;
			byte[] serialLicenseId;
			foreach (UpgradeLimit upgradeLimit in limits)
			{
				if (context.IsValidSerialSignature(serialNumber, upgradeLimit.SerialNumberInfo, out serialType, out serialLicenseId))
					return upgradeLimit;
			}
			if (license.CanUnlockBySerial && limits.Length > 0)
				context.CreateValidationResultFromResourceString("E_InvalidSerialNumber", license, serialNumber);

			return null;
		}
	}

	[Serializable]
	sealed class CustomRegistrationField : IChange
	{
		private bool _isReadOnly;
		private string _name;
		private string _displayName;
		private CustomFieldType _fieldType;
		private string _customTypeName;

		public event ActivationHandler Changed;

		/// <summary>
		/// Copying the delegate to a local first keeps the null check and the call on the same
		/// handler list.
		/// </summary>
		private void OnChanged(ActivationEventArgs args)
		{
			ActivationHandler handler = Changed;
			if (handler != null)
				handler(this, args);
		}

		public CustomRegistrationField()
		{
		}

		public CustomRegistrationField(string name, string displayName, 
			CustomFieldType fieldType, string customTypeName)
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
				EnsureWritable();
				if (_name != value)
				{
					_name = value;
					OnChanged(new ActivationEventArgs("Name", this));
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
				EnsureWritable();
				if (_displayName != value)
				{
					_displayName = value;
					OnChanged(new ActivationEventArgs("DisplayName", this));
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
				EnsureWritable();
				if (_fieldType != value)
				{
					_fieldType = value;
					OnChanged(new ActivationEventArgs("FieldType", this));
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
				EnsureWritable();
				if (_customTypeName != value)
				{
					_customTypeName = value;
					OnChanged(new ActivationEventArgs("CustomTypeName", this));
				}
			}
		}

		/// <summary>
		/// Example: DisplayName "Company" and Name "company" give "Company (company)"; without a
		/// display name the name alone is returned.
		/// </summary>
		public override string ToString()
		{
			if (_displayName != null)
				return string.Format("{0} ({1})", _displayName, _name);
			if (_name != null)
				return _name;
			return base.ToString();
		}

		#region IChange Members

		/// <summary>
		/// Marks the field read-only for good, since nothing shown clears the flag, and from then
		/// on every setter throws E_LicenseReadOnly.
		/// </summary>
		void IChange.ClearCollections()
		{
			_isReadOnly = true;
		}

		private void EnsureWritable()
		{
			if (_isReadOnly)
				throw new SecureLicenseException("E_LicenseReadOnly");
		}

		#endregion
	}

	[Serializable]
	sealed class CustomRegistrationFieldCollection : WithEventsCollection
	{
		public CustomRegistrationFieldCollection()
		{
		}

		public CustomRegistrationField this[int index]
		{
			get
			{
				return inner[index] as CustomRegistrationField;
			}
			set
			{
				inner[index] = value;
			}
		}

		/// <summary>
		/// Case-insensitive scan where the first match wins, so "EMAIL" finds a field named
		/// "Email"; null is returned if nothing matches.
		/// </summary>
		public CustomRegistrationField this[string name]
		{
			get
			{
				foreach (CustomRegistrationField column in this)
				{
					if (string.Compare(column.Name, name, true) == 0)
						return column;
				}
				return null;
			}
		}

		/// <summary>
		/// Thin wrappers over the inner list; the add, insert and remove methods do not call
		/// EnsureWritable themselves.
		/// </summary>
		public void AddField(CustomRegistrationField column)
		{
			inner.Add(column);
		}

		public void InsertField(int index, CustomRegistrationField column)
		{
			inner.Insert(index, column);
		}

		public void RemoveField(CustomRegistrationField column)
		{
			inner.Remove(column);
		}

		public void CopyFieldsTo(CustomRegistrationField[] match, int index)
		{
			inner.CopyTo(match, index);
		}

		public int IndexOfField(CustomRegistrationField column)
		{
			return inner.IndexOf(column);
		}

		public bool ContainsField(CustomRegistrationField column)
		{
			return inner.Contains(column);
		}
	}
}
