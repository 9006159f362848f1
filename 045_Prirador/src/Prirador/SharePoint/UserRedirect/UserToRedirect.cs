using System;
using System.Web;

namespace Prirador.SharePoint.UserRedirect
{
	/// <summary>
	/// Class presents User or Group to redirect
	/// </summary>
	public class UserToRedirect
	{
		/// <summary>
		/// Login of User or Group to redirect
		/// </summary>
		public string Login { get; set; }
		/// <summary>
		/// Name login of User or Group to redirect
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// Type of User or Group to redirect (User, SharePointGroup or ActiveDirectoryGroup)
		/// </summary>
		public string UserType { get; set; }
	}
}
