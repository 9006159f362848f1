/*
 * String constants for licensing: XML element names, keys for persisted properties, and the
 * class-name fragment that LicenseHelper.IsEnterprise looks for in the licensed type's name.
 */
namespace Prirador.Licensing.Helpers {
  public static class Constants {
    public const string FarmKey = "TORBEREL_LICENSED_PRODUCTS";
    public const string ProductXml = "Product";
    public const string TypeXml = "Type";
    public const string AssemblyXml = "Assembly";
    public const string RgbIV = "RGB_IV_PLACEHOLDER";
    public const string EncryptedKey = "ENCRYPTION_KEY_PLACEHOLDER";
    /// <summary>
    /// IsEnterprise returns true when a persisted property with this name exists on the target
    /// server.
    /// </summary>
    public const string EnterprisePropertyName = "TorbeRelEnterpriseLicense";
    public const string EnterpriseUnlockTimePropertyName = "TorbeRelEnterpriseLicenseUnlockTime";
    public const string EnterpriseClassName = "ELicense";
    public const string SubscriptionServerPropertyKey = "PriradorSubscriptionKey";
    /// <summary>
    /// RSA public key in the RSAKeyValue XML form, with Base64 modulus and exponent.
    /// </summary>
    public const string SubscriptionPublicKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		}
}
