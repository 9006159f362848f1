/*
 * Holds string constants for licensing: a key name, three value names, two seed strings and the
 * enterprise license names; there is no logic here.
 */
using System;
using ZaltaVex.Licensing.v3;

namespace Prirador.Licensing.Helpers
{
	/// <summary>
	/// The class is public, but every member is internal, so code in other assemblies cannot read
	/// these constants.
	/// </summary>
	public static class Constants
	{
		internal const string LicensedProductsKey = "VIRTOSOFTWARE_LICENSED_PRODUCTS";
		internal const string ProductValueName = "Product";
		internal const string TypeValueName = "Type";
		internal const string AssemblyValueName = "Assembly";
		internal const string LicenseSeedA = "<license-seed-a>";
		internal const string LicenseSeedB = "<license-seed-b>";
		internal const string EnterpriseLicenseName = "PriradorSoftwareEnterpriseLicense";
		internal const string EnterpriseUnlockTimeName = "PriradorSoftwareEnterpriseLicenseUnlockTime";
		internal const string ELicenseName = "ELicense";
	}
}
