/*
 * Holds string constants for licensing: names of keys and elements used when reading license data,
 * and an RSA public key in XML form.
 */
namespace Prirador.Licensing.Helpers
{
    public static class Constants
    {
        /// <summary>
        /// The members are internal, so only this assembly can use them even though the class is
        /// public.
        /// </summary>
        internal const string LicensedProductsKey = "VIRTOSOFTWARE_LICENSED_PRODUCTS";
        internal const string ProductElement = "Product";
        internal const string TypeElement = "Type";
        internal const string AssemblyElement = "Assembly";
        internal const string KeyPartOne = "YOUR_KEY_PART_ONE";
        internal const string KeyPartTwo = "YOUR_KEY_PART_TWO";
        internal const string EnterpriseLicenseName = "PriradorSoftwareEnterpriseLicense";
        internal const string EnterpriseUnlockTimeName = "PriradorSoftwareEnterpriseLicenseUnlockTime";
        internal const string LicenseElement = "ELicense";
        internal const string SubscriptionKeyName = "PriradorSubscriptionKey";
        /// <summary>
        /// Stored as RSA key XML with Modulus and Exponent elements, the format that .NET's RSA
        /// ToXmlString and FromXmlString methods use.
        /// </summary>
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
