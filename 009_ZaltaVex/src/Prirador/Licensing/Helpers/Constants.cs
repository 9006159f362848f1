/*
 * String constants shared by the licensing code: a lookup key for licensed products, three
 * attribute names, two secret values, several key names for enterprise, unlock-time and
 * subscription data, and an RSA public key in XML form.
 */
namespace Prirador.Licensing.Helpers {
    public static class Constants {
        /// <summary>
        /// Every member is an internal const, so each value is compiled into the code that uses it
        /// inside this assembly, and changing one means rebuilding those callers.
        /// </summary>
        internal const string LicensedProductsKey = "VIRTOSOFTWARE_LICENSED_PRODUCTS";
        internal const string ProductAttribute = "Product";
        internal const string TypeAttribute = "Type";
        internal const string AssemblyAttribute = "Assembly";
        internal const string ShortSecret = "YOUR_SHORT_SECRET";
        internal const string LongSecret = "YOUR_LONG_SECRET";
        internal const string EnterpriseLicenseKey = "PriradorSoftwareEnterpriseLicense";
        internal const string EnterpriseLicenseUnlockTimeKey = "PriradorSoftwareEnterpriseLicenseUnlockTime";
        internal const string ELicenseKey = "ELicense";
        internal const string SubscriptionKeyName = "PriradorSubscriptionKey";
        /// <summary>
        /// The XML carries only a Modulus and an Exponent with no private parameters, so an RSA
        /// object loaded from it can verify or encrypt but cannot sign or decrypt.
        /// </summary>
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
