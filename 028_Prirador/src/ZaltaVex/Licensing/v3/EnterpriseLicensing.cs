/*
 * Declares the licensing enums, delegates and manager interface as type definitions only, with no
 * logic.
 */
using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	[Flags]
	internal enum FeatureFlags : int
	{
		None = 0,
		Basic = 1,
		Professional = 2,
		Enterprise = 4,
		Offline = 8,
		Network = 32,
		/// <summary>
		/// AllCore is 14, the sum of Professional (2), Enterprise (4) and Offline (8), so it leaves
		/// out Basic and Network.
		/// </summary>
		AllCore = 14,
		Premium = 256,
		/// <summary>
		/// DefaultSet shares the value 14 with AllCore, so the two compare equal and formatting 14
		/// may print either name.
		/// </summary>
		DefaultSet = 14,
	}


	internal delegate void ValidationHandler(DialogResultCode result);


	internal enum ActivationState : int
	{
		Inactive = 0,
		Pending = 1,
		Active = 2,
		Expired = 3,
		Revoked = 4,
	}


	internal enum ProtectionLevel : int
	{
		Unprotected = 0,
		/// <summary>
		/// The nonzero levels double at each step, so comparing underlying values ranks them from
		/// Low to High.
		/// </summary>
		Low = 2,
		Medium = 4,
		High = 8,
	}


	internal enum LicenseStatus : int
	{
		Unknown = 0,
		Draft = 48,
		Issued = 64,
		Reissued = 65,
		Suspended = 80,
		Renewing = 81,
		Cancelled = 82,
		Archived = 96,
		/// <summary>
		/// Pending is declared last, but its value of 16 is below Draft (48), so ordering by value
		/// puts it first.
		/// </summary>
		Pending = 16,
		Legacy = 4096,
	}


	internal enum AccessMode : int
	{
		Default = 0,
		Read = 1,
		Write = 2,
		Execute = 4,
		ReadWrite = 5,
		Admin = 16,
	}


	internal interface ILicenseManager : IComponent, IDisposable
	{
		bool HasLicense(string p);

		void SaveLicense(string id, LicenseValuesDictionary licenseData);

		void StoreLicenseValues(string id, LicenseValuesDictionary licenseData);
	}


	internal enum UpdateChannel : int
	{
		Stable = 0,
		Beta = 1,
		Nightly = 2,
		Canary = 3,
	}


	internal delegate void LicenseEventHandler(object sender, LicenseEventArgs e);


	internal delegate void ValidationEventHandler(object sender, ValidationEventArgs e);
}

namespace Prirador.Helpers
{
	internal enum ValueMode : int
	{
		None = 0,
		Value = 1,
	}
}

namespace Prirador.Licensing
{
	internal enum LicenseEdition : int
	{
		Free = 0,
		Standard = 1,
		Professional = 2,
		Team = 3,
		Enterprise = 4,
	}
}
