/*
 * Holds the fixed strings shared by the licensing code: entry names for licensed products and
 * enterprise licenses, a key and vector for symmetric encryption, and an RSA public key in XML
 * form. All are internal, so only this assembly can use them.
 */
namespace Prirador.Licensing.Helpers
{
    public static class Constants
    {
        internal const string LicensedProductsKey = "TORBEREL_LICENSED_PRODUCTS";
        internal const string ProductKey = "Product";
        internal const string TypeKey = "Type";
        internal const string AssemblyKey = "Assembly";
        /// <summary>
        /// Data encrypted with this key and vector can only be read back with the same pair, so
        /// changing either makes existing encrypted data unreadable.
        /// </summary>
        internal const string EncryptionVector = "PLACEHOLDER_IV16";
        internal const string EncryptionKey = "PLACEHOLDER_ENCRYPTION_KEY_32CHR";
        internal const string EnterpriseLicenseKey = "TorbeRelEnterpriseLicense";
        internal const string EnterpriseLicenseUnlockTimeKey = "TorbeRelEnterpriseLicenseUnlockTime";
        internal const string ELicenseKey = "ELicense";
        internal const string SubscriptionKeyName = "PriradorSubscriptionKey";
        /// <summary>
        /// Only Modulus and Exponent are present, so this key can verify signatures or encrypt, but
        /// it cannot sign or decrypt.
        /// </summary>
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>PLACEHOLDER_MODULUS</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
