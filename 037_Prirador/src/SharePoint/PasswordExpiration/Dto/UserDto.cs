using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;


namespace Prirador.SharePoint.PasswordExpiration.Dto
{
	/// <summary>
	/// UserDto model to pass in the frontend
	/// </summary>
	[DataContract]
	public class UserDto
	{
		private string _userName;
		private string _accountName;
		/// <summary>
		/// Holds DateTime ticks as an unsigned value; a tick count is never negative, so it always
		/// fits.
		/// </summary>
		private ulong _passExpirationDate;
		private int _passLiveDays;

		/// <summary>
		/// Displayname in ActiveDirectory
		/// </summary>
		[DataMember(Name = "userName")]
		public string UserName
		{
			get { return _userName; }
			set { _userName = value; }
		}

		/// <summary>
		/// AccounName in ActiveDirectory
		/// </summary>
		[DataMember(Name = "accountName")]
		public string AccountName
		{
			get { return _accountName; }
			set { _accountName = value; }
		}

		/// <summary>
		/// Password expiration date in DateTime Ticks
		/// </summary>
		[DataMember(Name = "passExpirationDate")]
		public UInt64 PassExpirationDate
		{
			get { return _passExpirationDate; }
			set { _passExpirationDate = value; }
		}
						
		/// <summary>
		/// Count of days, before current password will expire
		/// </summary>
		[DataMember(Name = "passLiveDays")]
		public int PassLiveDays
		{
			get { return _passLiveDays; }
			// Only the assembly can set this; the JSON contract still exposes it through
			// DataMember.
			internal set { _passLiveDays = value; }
		}
	}
}
