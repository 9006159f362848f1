/*
 * Declares internal licensing contracts: a source that tests URIs and opens them as streams, a
 * component that validates a key and saves or restores values under it, validation and change
 * delegates, and enums for features, rights, tiers and billing.
 */
using System;
using System.ComponentModel;

using System.Net.Security;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml.Serialization;

using Ionic.Zlib;

using Microsoft.Win32;

using System.IO;
using System.Web;

namespace ZaltaVex.Licensing.v3
{
	internal interface ILicenseSource
	{

		bool Navigate { get; }
		string Identifier { get; }
		bool CanHandle(Uri uri);
		Stream OpenStream(Uri uri);
	}


}

namespace ZaltaVex.Licensing.v3
{

	[Flags]
	internal enum LicenseFeatures
	{
		None = 0,
		Basic = 1,
		Professional = 2,
		Enterprise = 4,
		Trial = 8,
		Offline = 32,
		/// <summary>
		/// Commercial is 2|4|8 = 14 and leaves out Basic, so (Basic &amp; Commercial) is None, and
		/// Standard below aliases the same 14.
		/// </summary>
		Commercial = Professional | Enterprise | Trial,
		Expired = 256,
		Standard = Commercial,
	}



}

namespace ZaltaVex.Licensing.v3
{

	/// <summary>
	/// The values are powers of two but the enum lacks [Flags], so Read|Write is printed as 3.
	/// </summary>
	internal enum LicenseOptions
	{
		None = 0,
		Read = 1,
		Write = 2,
		Execute = 4,
		Delete = 8,
		Admin = 16,
		Audit = 32,
		Export = 64,
		Import = 128,
		Share = 256
	}

}

namespace ZaltaVex.Licensing.v3
{

	/// <summary>
	/// The values are sequential, so they order by number but do not combine: Basic|Pro gives 3,
	/// the value of Team.
	/// </summary>
	internal enum LicenseTier
	{

		None = 0,
		Basic = 1,
		Pro = 2,
		Team = 3,
		Enterprise = 4,
	}

}

namespace ZaltaVex.Licensing.v3
{

	internal enum UpdateLevel
	{
		None = 0,
		Minor = 2,
		Major = 4,
		Critical = 8,

	}
}

namespace ZaltaVex.Licensing.v3
{

	internal delegate ValidationResult ValidationCallback(SecureLicenseContext context, bool reportError, object[] args);
}

namespace ZaltaVex.Licensing.v3
{

	internal interface ILicensedComponent : System.ComponentModel.IComponent, System.IDisposable
	{
		bool ValidateLicense(string key);
		void SaveLicense(string key, LicenseValuesDictionary values);
		void RestoreLicense(string key, LicenseValuesDictionary values);

	}

}

namespace ZaltaVex.Licensing.v3
{

	[Flags]
	internal enum AccessRights
	{
		None = 0,

		Read = 1,
		Write = 2,
		Modify = 4,
		Delete = 8,
		Admin = 16,
		/// <summary>
		/// Edit is 2|4 = 6 and Manage is 2|4|8 = 14, so (Manage &amp; Edit) == Edit holds.
		/// </summary>
		Edit = Write | Modify,
		Manage = Write | Modify | Delete,


	}
}

namespace ZaltaVex.Licensing.v3
{

	internal enum BillingPeriod
	{
		None = 0,
		Daily = 1,
		Weekly = 2,
		Monthly = 3,
	}


}

namespace ZaltaVex.Licensing.v3
{
	internal enum TrialMode
	{
		None,
		Once
	}
}

namespace ZaltaVex.Licensing.v3
{

	internal delegate void LicenseChangedHandler(object sender, ChangeEventArgs e);
}
