/*
 * Holds shared licensing strings: a products key, element names, two seeds, and names for storing
 * a license and its unlock time.
 */
using System;

namespace Prirador.Licensing.Helpers
{
    public static class Constants
    {
        internal const string LicensedProductsKey = "TORBEREL_LICENSED_PRODUCTS";
        internal const string ProductElement = "Product";
        internal const string TypeElement = "Type";
        internal const string AssemblyElement = "Assembly";
        internal const string ProductSeed = "PRODUCT_SEED_PLACEHOLDER";
        internal const string AuxiliarySeed = "AUXILIARY_SEED_PLACEHOLDER";
        /// <summary>
        /// The unlock time name is the license name with an UnlockTime suffix.
        /// </summary>
        internal const string LicenseStorageName = "TorbeRelEnterpriseLicense";
        internal const string UnlockTimeStorageName = "TorbeRelEnterpriseLicenseUnlockTime";
        internal const string LicenseElementName = "ELicense";
    }
}
