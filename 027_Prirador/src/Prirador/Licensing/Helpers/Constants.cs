/*
 * String constants for the licensing code: the names of keys it reads and writes, and one public
 * RSA key.
 */
namespace Prirador.Licensing.Helpers {
    public static class Constants {
        internal const string VIRTOSOFTWARE_LICENSED_PRODUCTS = "VIRTOSOFTWARE_LICENSED_PRODUCTS";
        internal const string Product = "Product";
        internal const string Type = "Type";
        internal const string Assembly = "Assembly";   
        internal const string ObfuscatedValueOne = "PLACEHOLDER_VALUE_ONE";
        internal const string ObfuscatedValueTwo = "PLACEHOLDER_VALUE_TWO";
        internal const string PriradorSoftwareEnterpriseLicense = "PriradorSoftwareEnterpriseLicense";
        internal const string PriradorSoftwareEnterpriseLicenseUnlockTime = "PriradorSoftwareEnterpriseLicenseUnlockTime";
        internal const string ELicense = "ELicense";
        internal const string PriradorSubscriptionKey = "PriradorSubscriptionKey";
        /// <summary>
        /// Public half of an RSA key in the XML form that .NET's RSA.FromXmlString reads; it holds
        /// only Modulus and Exponent, so it can check signatures or encrypt but cannot sign or
        /// decrypt.
        /// </summary>
        internal const string RsaPublicKeyXml = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
