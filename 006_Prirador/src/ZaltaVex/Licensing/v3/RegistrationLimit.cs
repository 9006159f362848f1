/*
 * Holds the settings for registering a license: server addresses, custom and required form fields,
 * purchase, follow-up and privacy URLs, a logo resource, a serial number mask, a reminder period
 * and the mandatory and registered flags. Setters check writability, compare and raise a change
 * notice, and edits inside the three collections are forwarded the same way. Validate and Peek
 * decide from these flags whether the license passes, fails or needs a form. RegisterCore records
 * submitted values on this license or on another one selected by serial number, may try activation
 * and an upgrade serial check, then marks registration done. The settings round-trip through XML
 * attributes and Required, Custom and Server child elements.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Windows.Forms.Design;
using System.Xml.Serialization;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class RegistrationLimit : SuperFormLimit, IPurchaseLimit, IServerLimit
	{
		private UriCollection _servers = new UriCollection();
		private bool _isMandatory;
		private int _reminderPeriod;
		/// <summary>
		/// DateTime.MinValue means no reminder is scheduled; the XML write omits it and the read
		/// restores it when the attribute is absent.
		/// </summary>
		private DateTime _nextReminder = DateTime.MinValue;
		private CustomRegistrationFieldCollection _customFields;
		private string _followUpUrl;
		private string _privacyPolicyAddress;
		private string _purchaseUrl;
		private bool _canSkipServer;
		private int _serverRetries;
		/// <summary>
		/// Defaults to true, which makes IsGui true and makes Peek ask for UI until registered.
		/// </summary>
		private bool _autoShowForm = true;
		private string _logoResource;
		private StringCollection _requiredFields;
		private string _serialNumberMask;
		private bool _isRegistered;
		private bool _showActivationOption;

		/// <summary>
		/// Subscribes to the Changed events of all three collections so edits inside them reach azz
		/// under the matching property name.
		/// </summary>
		public RegistrationLimit()
		{
			_customFields = new CustomRegistrationFieldCollection();
			_customFields.Changed += new cu(_customFields_Changed);
			_requiredFields = new StringCollection();
			_requiredFields.Changed += new cu(_requiredFields_Changed);
			_servers.Changed += new cu(_servers_Changed);
		}

		private void _servers_Changed(object sender, cv e)
		{
			azz(sender, "Servers", e);
		}

		private void _requiredFields_Changed(object sender, cv e)
		{
			azz(sender, "RequiredFields", e);
		}

		private void _customFields_Changed(object sender, cv e)
		{
			azz(sender, "CustomFields", e);
		}

		public bool IsMandatory
		{
			get
			{
				return _isMandatory;
			}
			set
			{
				bau();
				if (_isMandatory != value)
				{
					_isMandatory = value;
					baa("IsMandatory");				                    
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
				bau();
				bj.bvv(value, 0, "ReminderPeriod");
				if (_reminderPeriod != value)
				{
					_reminderPeriod = value;
					baa("ReminderPeriod");				                    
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
				bau();
				if (_followUpUrl != value)
				{
					// cg.Ⅰ runs before the assignment, so if it throws the old value stays in
					// place.
					cg.Ⅰ(value, true);
					_followUpUrl = value;
					baa("FollowUpUrl");				                    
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
				bau();
				if (_privacyPolicyAddress != value)
				{
					cg.Ⅰ(value, true);
					_privacyPolicyAddress = value;
					baa("PrivacyPolicyAddress");				                    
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
				bau();
				if (_purchaseUrl != value)
				{					
					cg.Ⅰ(value, true);
					_purchaseUrl = value;
					baa("PurchaseUrl");				                    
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
				bau();
				if (_canSkipServer != value)
				{
					_canSkipServer = value;
					baa("CanSkipServer");				                    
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
				bau();
				if (_serverRetries != value)
				{
					_serverRetries = value;
					baa("ServerRetries");				                    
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
				bau();
				if (_logoResource != value)
				{
					cg.Ⅰ(value, true);
					_logoResource = value;
					baa("LogoResource");				                    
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
				bau();
				if (_serialNumberMask != value)
				{
					_serialNumberMask = value;
					baa("SerialNumberMask");				                    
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
				bau();
				if (_isRegistered != value)
				{
					_isRegistered = value;
					baa("IsRegistered");				                    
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
				bau();
				if (_nextReminder != value)
				{
					_nextReminder = value;
					baa("NextReminder");				                    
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
				bau();
				if (_showActivationOption != value)
				{
					_showActivationOption = value;
					baa("ShowActivationOption");				                    
				}
			}
		}
		
		public override string Description
		{
			get
			{
				return ck.cdb("M_RegistrationLimitDescription", new object[0]);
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
		/// AutoShowForm forces this limit to count as needing a GUI; otherwise the base class
		/// decides.
		/// </summary>
		public override bool IsGui
		{
			get
			{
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
				bau();
				if (_autoShowForm != value)
				{
					_autoShowForm = value;
					baa("AutoShowForm");				                    
				}
			}
		}
		
		/// <summary>
		/// Read-only state is pushed down to the custom and required field collections as well.
		/// </summary>
		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly();
			_customFields.MakeReadOnly();
			_requiredFields.MakeReadOnly();
		}
		
		/// <summary>
		/// Example: an unregistered mandatory limit with context.dhq false gives E_NotRegistered;
		/// with dhq true it passes through to the base unless AutoShowForm is off.
		/// </summary>
		public override ValidationResult Validate(Ⅰ context)
		{
			if (_isRegistered)
				return base.Validate (context);

			// Inside this branch a non-mandatory limit always reaches base.Validate; only a
			// mandatory one with AutoShowForm off fails.
			if (context.dhq)
			{
				if (!_isMandatory && (base.doh || _nextReminder > context.ag_))
					return base.Validate (context);
				else if (!_autoShowForm)
				{
					if (!_isMandatory)
						return base.Validate (context);
					else
						return context.Ⅲ("E_NotRegistered", this, new object[0]);
				}

				return base.Validate (context);
			}
			else if (_isMandatory)
				return context.Ⅲ("E_NotRegistered", this, new object[0]);
				
			return base.Validate (context);
		}
		
		public override ⅿ Peek(Ⅰ context)
		{
			// While unregistered with AutoShowForm on, the base class is not consulted at all.
			if (!_isRegistered && _autoShowForm)
				return ⅿ.NeedsUI;

			return base.Peek (context);
		}
		
		/// <summary>
		/// Attributes come first because XmlWriter accepts no attributes once child elements have
		/// started; isRegistered and nextReminder are written only when signing is z.Unsigned.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, z signing)
		{
			if (signing == z.Unsigned && _isRegistered)
				writer.WriteAttributeString("isRegistered", "true");				

			if (_isMandatory)
				writer.WriteAttributeString("isMandatory", "true");		
				
			if (_showActivationOption)
				writer.WriteAttributeString("showActivationOption", "true");				

			if (_canSkipServer)
				writer.WriteAttributeString("canSkipServer", "true");				
			
			// Flags and counts are written only when set or positive; ReadFromXml turns a missing
			// attribute back into false, true for autoShowForm, or 0.
			if (_serverRetries > 0)
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
			
			if (!_autoShowForm)
				writer.WriteAttributeString("autoShowForm", "false");				

			if (_reminderPeriod > 0)
				writer.WriteAttributeString("reminderPeriod", _reminderPeriod.ToString());
				
			if (signing == z.Unsigned && _nextReminder != DateTime.MinValue)
				writer.WriteAttributeString("nextReminder", cn.Ⅸ(_nextReminder));

			if (_serialNumberMask != null)
				writer.WriteAttributeString("serialNumberMask", _serialNumberMask);

			if (_purchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", cn.Ⅽ(_purchaseUrl));				

			if (_followUpUrl != null)
				writer.WriteAttributeString("followUpUrl", cn.Ⅽ(_followUpUrl));				

			if (_privacyPolicyAddress != null)
				writer.WriteAttributeString("privacyPolicyAddress", cn.Ⅽ(_privacyPolicyAddress));				

			if (_logoResource != null)
				writer.WriteAttributeString("logoResource", cn.Ⅽ(_logoResource));				
			
			if (!base.WriteToXml(writer, signing))
				return false;
								
			if (_requiredFields.Count > 0)
				_requiredFields.cgs(writer, null, "Required", "field");
 
			foreach (CustomRegistrationField field in _customFields)
			{
				writer.WriteStartElement("Custom");
				// A field without a name makes the whole write report failure.
				if (field.FieldName == null)
					return false;

				writer.WriteAttributeString("field", field.FieldName);

				if (field.DisplayName != null)
					writer.WriteAttributeString("displayName", field.DisplayName);

				// The type is stored as the enum's integer value and cast back on read, so the
				// numbering of ↄ must not change.
				writer.WriteAttributeString("type", ((int)field.FieldType).ToString());
				// customType is kept only for fields whose type is ↄ.Custom.
				if (field.CustomTypeName != null && field.FieldType == ↄ.Custom)
					writer.WriteAttributeString("customType", field.CustomTypeName);

				writer.WriteEndElement();				
			}

			foreach (string server in _servers)
			{
				writer.WriteStartElement("Server");				
				writer.WriteAttributeString("address", cn.Ⅽ(server));
				writer.WriteEndElement();
			}
			
			return true;
		}
		
		/// <summary>
		/// Every field and collection is reset first, so reading into a used object leaves no
		/// earlier values behind when attributes or elements are missing.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			_servers.Clear();
			_canSkipServer = reader.GetAttribute("canSkipServer") == "true";
			string v = reader.GetAttribute("serverRetries");
			if (v != null)
				_serverRetries = cn.Ⅻ(v);
			else
				_serverRetries = 0;
				
			_customFields.Clear();
			_requiredFields.Clear();
			_isMandatory = reader.GetAttribute("isMandatory") == "true";
			_autoShowForm = reader.GetAttribute("autoShowForm") != "false";
			_isRegistered = reader.GetAttribute("isRegistered") == "true";
			_serialNumberMask = reader.GetAttribute("serialNumberMask");
			_showActivationOption = reader.GetAttribute("showActivationOption") == "true";

			v = reader.GetAttribute("reminderPeriod");
			if (v != null)
				_reminderPeriod = cn.Ⅻ(v);
			else 
				_reminderPeriod = 0;
				
			v = reader.GetAttribute("nextReminder");
			if (v != null)
				_nextReminder = cn.Ⅹ(v);
			else _nextReminder = DateTime.MinValue;
			
			_purchaseUrl = cn.Ⅾ(reader.GetAttribute("purchaseUrl"));			
			_followUpUrl = cn.Ⅾ(reader.GetAttribute("followUpUrl"));			
			_privacyPolicyAddress = cn.Ⅾ(reader.GetAttribute("privacyPolicyAddress"));			
			_logoResource = cn.Ⅾ(reader.GetAttribute("logoResource"));			

			if (!base.ReadFromXml(reader))
				return false;

			// An empty element has no children; reading past it ends the parse.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			
			reader.Read();

			// Children are handled until the first node that is not a start element, such as the
			// closing tag, which is consumed before leaving.
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Server":							
							v = reader.GetAttribute("address");
							// A Server without address, or a Custom without field or type, makes
							// the whole read fail.
							if (v == null)
								return false;
							
							_servers.bks(cn.Ⅾ(v));
							reader.Read();
							break;
						case "Custom":
							string fieldName = reader.GetAttribute("field");
							if (fieldName == null)
								return false;

							string displayName = reader.GetAttribute("displayName");
							v = reader.GetAttribute("type");
							if (v == null)
								return false;

							string customTypeName = reader.GetAttribute("customType");
							_customFields.Add(new CustomRegistrationField(fieldName, displayName, (ↄ)cn.Ⅻ(v), customTypeName));
							reader.Read();
							break;
						case "Required":
							_requiredFields.cgt(reader, null, "Required", "field", false);
							break;
						case "Limit":
							if (!bar(reader))
								return false;
							break;
						default:
							// Unknown elements are skipped together with their content.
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
		/// Refuses for a mandatory limit; otherwise, with a positive reminder period, schedules the
		/// next reminder that many days after context.ag_, so a period of 7 puts it one week later.
		/// </summary>
		public virtual bool __n79c3c915db966b8c340d9851(Ⅰ context)
		{
			if (_isMandatory)
				return false;

			if (_reminderPeriod > 0)
			{
				_nextReminder = context.ag_.AddDays(_reminderPeriod);
				baa("NextReminder");
			}
			
			return true;
		}

		/// <summary>
		/// Refuses for a mandatory limit; otherwise records this license as registered.
		/// </summary>
		public virtual bool __n4e6c4e56f8dccd69ead6adca(Ⅰ context)
		{
			if (_isMandatory)
				return false;

			_isRegistered = true;
			baa("IsRegistered");

			return true;
		}

		/// <summary>
		/// Parameters are wrapped in an array so this call and BeginRegister hand RegisterCore the
		/// same shape.
		/// </summary>
		public ValidationResult Register(Ⅰ context, bool asynchronous, LicenseValuesDictionary parameters)
		{
			return RegisterCore(context, asynchronous, new object[] { parameters });
		}
		
		private ValidationResult RegisterCore(Ⅰ context, bool asynchronous, object[] p)
		{
			try
			{
				bool testSerialValidity = false;
				SecureLicense sl = License;
				LicenseValuesDictionary parameters = p[0] as LicenseValuesDictionary;

				// A serial number becomes required when any other license in License.dgn.deq has
				// i_ set.
				foreach (SecureLicense s2 in License.dgn.deq)
				{
					if (s2 != License && s2.i_)
					{
						testSerialValidity = true;
						break;
					}
				}

				if (testSerialValidity)
				{
					string serialNumber = parameters["serialNumber"] as string;
					sl = FindSerialNumberLicense(context, serialNumber);
					// Without a matching license, or when sl.Ⅰ rejects the serial number,
					// registration is canceled.
					if (sl == null || !sl.Ⅰ(context, serialNumber))
						return ValidationResult.Canceled;
				}

				// cache all values for future server pings, etc.
				foreach (DictionaryEntry de in parameters)
					sl.dgw[de.Key as string] = de.Value as string;
								
				// Attempt to perform magic activation off the serial number
				if (parameters["_autoactivate"] == "true" && cn.cem(null))
				{
					// The activation limit is looked up on the selected license and run only when
					// al.Ⅰ has entries.
					ActivationLimit al = sl.dgr.bkl(typeof(ActivationLimit), true) as ActivationLimit;
					if (al != null && al.Ⅰ.Count > 0)
						al.bch(context, true, null); // Ignore return value
				}

				// The upgrade serial check runs only when registration moved to another license.
				if (sl != License)
				{
					// Perform upgraded serial check
					UpgradeLimit ul = FindUpgradeLimit(context, sl, parameters["upgradeSerialNumber"] as string);
					// No upgrade limit matching the upgrade serial lets registration proceed; a
					// found one that rejects it cancels.
					if (ul != null && !ul.buh(context, parameters["upgradeSerialNumber"] as string))
						return ValidationResult.Canceled;
				}
				
				// When a serial number was required, this limit's own flag stays unchanged, yet
				// the change notice is still raised.
				if (!testSerialValidity)
					_isRegistered = true;

				baa("IsRegistered");
			
				// The follow-up URL is combined by cn.Ⅰ with Ⅰ.yz for the selected license before
				// being handed to cg.Ⅱ.
				if (_followUpUrl != null)		
					cg.Ⅱ(cn.Ⅰ(_followUpUrl, Ⅰ.yz(sl, context)).ToString(), true);

				// For another license the result comes from context.ↅ with that license's dgn and
				// dgq.
				return sl == License ? ValidationResult.Valid : context.ↅ(sl.dgn, sl.dgq);
			}
			catch (Exception)
			{
				// Any exception becomes ValidationResult.Invalid instead of reaching the caller.
				return ValidationResult.Invalid;
			}
		}
		
		public ↁ BeginRegister(Ⅰ context, bool asynchronous, LicenseValuesDictionary parameters, EventHandler handler)
		{
			// Runs the same RegisterCore through ↁ, passing the handler along.
			return new ↁ(RegisterCore, context, asynchronous, new object[] {parameters}, handler);
		}

		/// <summary>
		/// Only other licenses with i_ set that accept context.dhy's full name through ⅾ are tried;
		/// the first whose g_ lets context.ⅽ accept the serial wins. An error goes through
		/// context.Ⅲ only when such candidates existed and none matched, and null is returned
		/// either way.
		/// </summary>
		public SecureLicense FindSerialNumberLicense(Ⅰ context, string serialNumber)
		{
			bj.bvr(context, "context");
			bj.bvr(serialNumber, "serialNumber");

			bool found = false;
			int mod;
			byte[] solution;

			foreach (SecureLicense s2 in License.dgn.deq)
			{
				if (s2.i_ && s2 != License && s2.ⅾ(context.dhy.FullName))
				{
					found = true;
					if (context.ⅽ(serialNumber, s2.g_, out mod, out solution))
						return s2;
				}
			}

			if (found)
				context.Ⅲ("E_InvalidSerialNumber", this, new object[] { serialNumber });

			return null;
		}
		
		/// <summary>
		/// A null serial number returns null with no error; otherwise each UpgradeLimit on the
		/// license is tried against its dtt, and the error is reported only when the license has i_
		/// set and had upgrade limits.
		/// </summary>
		public UpgradeLimit FindUpgradeLimit(Ⅰ context, SecureLicense license, string serialNumber)
		{
			bj.bvr(context, "context");
			bj.bvr(license, "license");

			if (serialNumber == null)
				return null;

			Limit[] limits = license.dgr.bkj(typeof(UpgradeLimit), true);
			foreach (UpgradeLimit ul in limits)
			{
				int mod;
				byte[] solution;
				if (context.ⅽ(serialNumber, ul.dtt, out mod, out solution))
					return ul;
			}

			if (license.i_ && limits.Length > 0)
				context.Ⅲ("E_InvalidSerialNumber", license, new object[] { serialNumber });

			return null;
		}							
	}
}
