/*
 * Builds the exception raised when no valid license was found for a request. Its message combines
 * product, company and any vendor contact details with the request's validation records, and adds
 * a class path in developer mode. The constructor then copies those records and reports the
 * exception back to the request.
 */
using System;
using System.Text;
using System.Web;


namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal sealed class NoLicenseException:System.ComponentModel.LicenseException, System.Runtime.Serialization.ISerializable
	{
		private SecureLicenseCollection _innerLicenses;
		private ValidationRecordCollection _records=new ValidationRecordCollection();

		/// <summary>
		/// GetMessageText runs before the base constructor because its result is the base message.
		/// After that, the records are copied and the request is handed this exception through
		/// SignalException.
		/// </summary>
		internal NoLicenseException(LicenseRequest manager):base(manager.Type,manager.Instance,GetMessageText(manager))
		{
			_records.Add(manager.Records);
			_innerLicenses=new SecureLicenseCollection();
		
			manager.SignalException(this);
		}
		
		static string GetMessageText(LicenseRequest manager)
		{
			LicenseSettings properties=manager.ProductData;
			
			System.Text.StringBuilder sb=new System.Text.StringBuilder();
			// Contacts are joined with ", " and wrapped in " (" and ")". With the website and
			// phone set, for example, the website text and the phone text appear in one
			// parenthesized group. With no contacts, no parentheses are added.
			if(properties.Website!=null)
			{
				sb.Append(LicenseMessages.GetString("M_NoLicenseWebsite",properties.Website));
			}
			if(properties.Email!=null)
			{
				if(sb.Length>0)
					sb.Append(", ");
				sb.Append(LicenseMessages.GetString("M_NoLicenseEmail",properties.Email));
			}
			if(properties.Phone!=null)
			{
				if(sb.Length>0)
					sb.Append(", ");
				sb.Append(LicenseMessages.GetString("M_NoLicensePhone",properties.Phone));
			}
			if(sb.Length>0)
			{
				sb.Insert(0," (");
				sb.Append(')');
			}
			
			// The headline is inserted at position 0 after the contacts are built, so it comes
			// first and the contact group follows it.
			sb.Insert(0,	LicenseMessages.GetString("E_NoLicense",properties.Product,properties.Company));
			
			sb.Append(System.Environment.NewLine);
			sb.Append(System.Environment.NewLine);
			sb.Append(LicenseMessages.GetString("M_NoLicenseReason"));
			sb.Append(System.Environment.NewLine);
			sb.Append(manager.Records.ToString());
			
			// In developer mode the class path from HostEnvironment is appended after the records.
			if(manager.Settings.DeveloperMode)
			{
				sb.Append(HostEnvironment.GetClassPath(null,null,manager));
			}
			
			return sb.ToString();
		}
		


		/// <summary>
		/// Restores only the records; _innerLicenses has no initializer, so Licenses is null after
		/// deserialization.
		/// </summary>
		private NoLicenseException(System.Runtime.Serialization.SerializationInfo info,System.Runtime.Serialization.StreamingContext context):base(info,context)
		{
			if(info!=null)
			{
				_records=info.GetValue("records",typeof(ValidationRecordCollection)) as ValidationRecordCollection;
			}
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags=System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)] 
		void System.Runtime.Serialization.ISerializable.GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) 
		{ 
			
			base.GetObjectData(info,context);
			if(info!=null)
			{
				info.AddValue("records",_records);
			}
	    } 
		
		public ValidationRecordCollection Records
		{
			get {return _records;}
		}
		
		public SecureLicenseCollection Licenses
		{
			get {return this._innerLicenses;}
		}
	}
}
