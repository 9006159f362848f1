using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Net.NetworkInformation;
using System.Resources;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Policy;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Rhino.Licensing
{
	#region Enumerations
	/// <summary>
	/// Identifies the type of a License
	/// </summary>
	public enum LicenseType
	{
		/// <summary>
		/// No defined license type
		/// </summary>
		None,

		/// <summary>
		/// Trial license
		/// </summary>
		Trial,

		/// <summary>
		/// Single Usage License
		/// </summary>
		Standard,

		/// <summary>
		/// Personal \ Non Commercial License
		/// </summary>
		Personal,

		/// <summary>
		/// Floating license
		/// </summary>
		Floating,

		/// <summary>
		/// Subscription license
		/// </summary>
		Subscription,
	}


	/// <summary>
	/// Provides the reason that a license is no longer valid.
	/// </summary>
	public enum InvalidationType
	{
		/// <summary>
		/// Cannot get new License for period requested
		/// </summary>
		CannotGetNewLicense,

		/// <summary>
		/// Time expired
		/// </summary>
		TimeExpired,
	}
	#endregion
}
