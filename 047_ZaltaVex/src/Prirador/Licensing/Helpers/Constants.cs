/*
 * Holds the fixed strings the licensing code uses for a lookup key, node names, seed values and
 * enterprise license names, so every use shares one spelling.
 */
using System;

namespace Prirador.Licensing.Helpers
{
    /// <summary>
    /// Every member is an internal constant, so code outside this assembly can see the class but
    /// none of its values.
    /// </summary>
    public static class Constants
    {
        internal const string LicensedProductsKey = "VIRTOSOFTWARE_LICENSED_PRODUCTS";
        internal const string ProductNodeName = "Product";
        internal const string TypeNodeName = "Type";
        internal const string AssemblyNodeName = "Assembly";
        internal const string ValueSeedPrimary = "<value-seed-primary>";
        internal const string ValueSeedSecondary = "<value-seed-secondary>";
        internal const string EnterpriseLicenseName = "PriradorSoftwareEnterpriseLicense";
        internal const string EnterpriseLicenseUnlockTimeName = "PriradorSoftwareEnterpriseLicenseUnlockTime";
        internal const string ELicenseName = "ELicense";
    }
}
