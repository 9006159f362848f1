/*
 * Holds the string keys and names used by the licensing helpers, such as property key names and
 * product XML element names.
 */
namespace Prirador.Licensing.Helpers
{
    public static class Constants
    {
        
        internal const string VSLICProductKey = "VIRTOSOFTWARE_LICENSED_PRODUCTS";
        internal const string ProductKey = "Product";
        internal const string TypeKey = "Type";
        internal const string AssemblyKey = "Assembly";
        /// <summary>
        /// AESKey and AESIV carry the same literals that PersistedStorage.Encrypt and Decrypt embed
        /// directly, so changing one set without the other breaks that pairing.
        /// </summary>
        internal const string AESKey = "PLACEHOLDER_0016";
        internal const string AESIV = "PLACEHOLDER_00000000000000000032";
        internal const string VSLICEntLicProp = "PriradorSoftwareEnterpriseLicense";
        internal const string VSLICurrDim = "PriradorSoftwareEnterpriseLicenseUnlockTime";
        internal const string ELicenseNamespace = "ELicense";
    }
}
