/*
 * Groups fixed strings for the licensing helpers as compile-time constants; though the class is
 * public, each member is internal, so only this assembly can read them.
 */
using System;

namespace Prirador.Licensing.Helpers
{
	public static class Constants
	{
		internal const string LicensedProductsKey = "TORBEREL_LICENSED_PRODUCTS";
		internal const string AssemblyName = "Assembly";
		internal const string ProductName = "Product";
		internal const string TypeName = "Type";
		internal const string ELicenseName = "ELicense";
		internal const string EnterpriseLicenseName = "TorbeRelEnterpriseLicense";
		internal const string EnterpriseUnlockTimeName = "TorbeRelEnterpriseLicenseUnlockTime";
		/// <summary>
		/// Because these are const, each value is copied into every place that uses it when
		/// compiled.
		/// </summary>
		internal const string LicenseKeyData = "PASSPHRASE_PLACEHOLDER";
		internal const string LicenseHashData = "SALT_PLACEHOLDER";
	}
}
