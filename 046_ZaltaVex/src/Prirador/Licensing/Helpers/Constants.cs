/*
 * Holds fixed strings for the licensing code: a farm-level key, the XML element names Product,
 * Type and Assembly, the property names for enterprise license data and its unlock time, a
 * subscription key name, and an RSA public key in the XML key format read by RSA.FromXmlString.
 */
using System;

namespace Prirador.Licensing.Helpers
{
	public static class Constants
	{
        internal const string FarmKey = "VIRTOSOFTWARE_LICENSED_PRODUCTS";
        internal const string ProductXml = "Product";
        internal const string TypeXml = "Type";
        internal const string AssemblyXml = "Assembly";

        internal const string RgbIV = "IV_PLACEHOLDER16";
        internal const string EncryptedKey = "ENCRYPTION_KEY_PLACEHOLDER_32CHR";

        internal const string EnterprisePropertyName = "PriradorSoftwareEnterpriseLicense";
        internal const string EnterpriseUnlockTimePropertyName = "PriradorSoftwareEnterpriseLicenseUnlockTime";
        internal const string EnterpriseClassName = "ELicense";
        internal const string SubscriptionServerPropertyKey = "PriradorSubscriptionKey";
        /// <summary>
        /// Modulus and Exponent are Base64 text, as the RSAKeyValue XML format requires.
        /// </summary>
        internal const string SubscriptionPublicKey =
            "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
