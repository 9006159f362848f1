/*
 * Holds the internal string names the licensing code shares: a licensed-products key, field names
 * for an entry, two enterprise license names and a marker.
 */
namespace Prirador.Licensing.Helpers
{
    /// <summary>
    /// Static constants.
    /// </summary>
    public static class Constants
    {
        internal const string LicensedProductsKey = "VIRTOSOFTWARE_LICENSED_PRODUCTS";
        /// <summary>
        /// Field names used within a single product entry.
        /// </summary>
        internal const string KeyProduct = "Product";
        internal const string KeyType = "Type";
        internal const string KeyAssembly = "Assembly";
        internal const string GuidKey = "YOUR_GUID_KEY_16";
        internal const string GuidIV = "YOUR_GUID_IV_PLACEHOLDER_32CHARS";
        internal const string EnterpriseLicenseKeyName = "PriradorSoftwareEnterpriseLicense";
        internal const string EnterpriseLicenseUnlockTimeKeyName = "PriradorSoftwareEnterpriseLicenseUnlockTime";
        internal const string eLicenseMarker = "ELicense";
    }
}
