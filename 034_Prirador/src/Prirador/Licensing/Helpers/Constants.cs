/*
 * String constants used by the licensing code: a key name for the licensed-products store, XML
 * element names, two secret strings, enterprise license and unlock-time names, a subscription key
 * name, and an RSA public key.
 */
namespace Prirador.Licensing.Helpers
{
    public static class Constants
    {
        internal const string LicensedProductsKey = "TORBEREL_LICENSED_PRODUCTS";
        internal const string ProductElement = "Product";
        internal const string TypeElement = "Type";
        internal const string AssemblyElement = "Assembly";
        internal const string LicenseSecretOne = "YOUR_SECRET_16CH";
        internal const string LicenseSecretTwo = "YOUR_SECRET_KEY_PLACEHOLDER_32CH";
        internal const string EnterpriseLicenseName = "TorbeRelEnterpriseLicense";
        internal const string EnterpriseUnlockTimeName = "TorbeRelEnterpriseLicenseUnlockTime";
        internal const string ELicenseElement = "ELicense";
        internal const string SubscriptionKeyName = "PriradorSubscriptionKey";
        /// <summary>
        /// Uses the RSAKeyValue layout with Modulus and Exponent elements, the XML form that
        /// RSA.FromXmlString reads.
        /// </summary>
        internal const string RsaPublicKeyXml = "<RSAKeyValue><Modulus>YOUR_RSA_MODULUS_BASE64</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
