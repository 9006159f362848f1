/*
 * Shared names for the licensing code: an environment variable name, XML element names, two key
 * strings, license and subscription names, and an RSA public key held as text.
 */
namespace Prirador.Licensing.Helpers;

public static class Constants
{
	internal const string LicensedProductsVariable = "TORBEREL_LICENSED_PRODUCTS";

	internal const string ProductElement = "Product";

	internal const string TypeElement = "Type";

	internal const string AssemblyElement = "Assembly";

	internal const string StorageKey = "<storage-key>";

	internal const string IdentityKey = "<identity-key>";

	internal const string EnterpriseLicenseName = "TorbeRelEnterpriseLicense";

	internal const string UnlockTimeName = "TorbeRelEnterpriseLicenseUnlockTime";

	internal const string ELicenseName = "ELicense";

	internal const string SubscriptionKeyName = "PriradorSubscriptionKey";

	/// <summary>
	/// The key uses the RSAKeyValue XML layout that RSA.FromXmlString reads, with Base64 modulus
	/// and exponent; as a public key it can verify signatures but cannot make them.
	/// </summary>
	internal const string PublicKeyXml = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
