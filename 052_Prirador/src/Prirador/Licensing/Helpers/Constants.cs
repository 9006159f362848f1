/*
 * Holds internal licensing string constants: a products key, element names Product, Type and
 * Assembly, two Kanban constants, several license and subscription names, and an RSA public key.
 * Being const, each value is compiled into the code that uses it.
 */
namespace Prirador.Licensing.Helpers
{
    public static class Constants
    {
        internal const string LicensedProductsKey = "TORBEREL_LICENSED_PRODUCTS";
        internal const string ProductElement = "Product";
        internal const string TypeElement = "Type";
        internal const string AssemblyElement = "Assembly";
        internal const string KANBAN_2016_XMLRES = "<encryption-key>";
        internal const string KANBAN_2016_PID = "<encryption-salt>";
        internal const string EnterpriseLicenseName = "TorbeRelEnterpriseLicense";
        internal const string EnterpriseLicenseUnlockTimeName = "TorbeRelEnterpriseLicenseUnlockTime";
        internal const string ELicenseName = "ELicense";
        internal const string SubscriptionKeyName = "PriradorSubscriptionKey";
        /// <summary>
        /// The key uses the XML layout with Base64 Modulus and Exponent elements, which is the form
        /// RSA.FromXmlString accepts.
        /// </summary>
        internal const string RsaPublicKeyXml = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
