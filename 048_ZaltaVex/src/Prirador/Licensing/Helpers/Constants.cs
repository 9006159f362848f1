/*
 * Collects shared licensing string constants (key names, tag names, two seed values and an RSA
 * public key in .NET XML key form), plus an enum of license states.
 */
namespace Prirador.Licensing.Helpers
{
	public static class Constants
	{
		internal const string LicensedProductsKey = "VIRTOSOFTWARE_LICENSED_PRODUCTS";
		internal const string ProductTag = "Product";
		internal const string TypeTag = "Type";
		internal const string AssemblyTag = "Assembly";
		internal const string SeedPrimary = "SEED_PRIMARY_PLACEHOLDER";
		internal const string SeedSecondary = "SEED_SECONDARY_PLACEHOLDER";
		internal const string EnterpriseLicenseName = "PriradorSoftwareEnterpriseLicense";
		internal const string UnlockTimeName = "PriradorSoftwareEnterpriseLicenseUnlockTime";
		internal const string ELicenseName = "ELicense";
		internal const string SubscriptionKeyName = "PriradorSubscriptionKey";
		/// <summary>
		/// With only a modulus and an exponent, this key can verify signatures but cannot create
		/// them.
		/// </summary>
		internal const string RsaPublicKeyXml = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
	}
}

namespace Prirador.Licensing
{
	/// <summary>
	/// The numbers are explicit, so stored integers keep their meaning, and an unset field defaults
	/// to None.
	/// </summary>
	internal enum LicenseStatus
	{
		None = 0,

		Pending = 1,
		Active = 2,
		Expired = 3,

		Revoked = 4
	}
}
