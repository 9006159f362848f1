/*
 * Names shared by the licensing code: a name for licensed products, XML element names for product
 * entries, and claim names, types and values.
 */
namespace Prirador.Licensing.Helpers
{
    public static class Constants
    {
        internal const string TorbeRelLicensedProducts = "TORBEREL_LICENSED_PRODUCTS";
        internal const string  ElementProduct =  "Product";
        internal const string  ElementType =  "Type";
        internal const string  ElementAssembly =  "Assembly";
        internal const string claim_name = "ryojvlzmdalyglrj";
        internal const string claim_type = "hcxilkqbbhczfeultgbskdmaunivmfuo";
        internal const string claim_name_value = "TorbeRelEnterpriseLicense";
        internal const string claim_unlicenesed_time = "TorbeRelEnterpriseLicenseUnlockTime";
        internal const string claim_licensed_type = "ELicense";        
    }
}
