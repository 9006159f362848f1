namespace Prirador.Licensing.Helpers {
  public static class Constants {
    /// <summary>
    /// Values here name stored properties, so changing them orphans existing stored data.
    /// </summary>
    internal const string FarmKey = "TORBEREL_LICENSED_PRODUCTS";
    internal const string ProductXml = "Product";
    internal const string TypeXml = "Type";
    internal const string AssemblyXml = "Assembly";
    internal const string RgbIV = "RGB_IV_PLACEHOLDER";
    internal const string EncryptedKey = "ENCRYPTION_KEY_PLACEHOLDER";
    internal const string EnterprisePropertyName = "TorbeRelEnterpriseLicense";
    internal const string EnterpriseUnlockTimePropertyName = "TorbeRelEnterpriseLicenseUnlockTime";
    /// <summary>
    /// Matched as a substring of the licence type name in IsEnterprise.
    /// </summary>
    internal const string EnterpriseClassName = "ELicense";
    internal const string SubscriptionServerPropertyKey = "PriradorSubscriptionKey";
    /// <summary>
    /// RSA public key in XML form; it must pair with the signing private key.
    /// </summary>
    internal const string SubscriptionPublicKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		}
}
