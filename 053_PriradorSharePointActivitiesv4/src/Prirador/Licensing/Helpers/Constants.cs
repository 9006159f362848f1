/*
 * Collects the fixed strings the licensing code shares: storage and property key names, XML names,
 * symmetric encryption parameters and an RSA public key.
 */
namespace Prirador.Licensing.Helpers {
    using System;
    
    
    public static class Constants {
        
        internal const string FarmKey = "VIRTOSOFTWARE_LICENSED_PRODUCTS";
        
        internal const string ProductXml = "Product";
        
        internal const string TypeXml = "Type";
        
        internal const string AssemblyXml = "Assembly";
        
        internal const string RgbIV = "IV_PLACEHOLDER__";
        
        internal const string EncryptedKey = "ENCRYPTION_KEY_PLACEHOLDER______";
        
        internal const string EnterprisePropertyName = "PriradorSoftwareEnterpriseLicense";
        
        internal const string EnterpriseUnlockTimePropertyName = "PriradorSoftwareEnterpriseLicenseUnlockTime";
        
        internal const string EnterpriseClassName = "ELicense";
        
        internal const string SubscriptionServerPropertyKey = "PriradorSubscriptionKey";
        
        /// <summary>
        /// RSA public key in the XML form read by RSA.FromXmlString; with only a modulus and an
        /// exponent, it can verify signatures but cannot create them.
        /// </summary>
        internal const string SubscriptionPublicKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
