/*
 * Licensing string names and values, gathered as internal compile-time constants in a public
 * static class so only this assembly can read them.
 */
namespace Prirador.Licensing.Helpers
{
	public static class Constants
	{
		/// <summary>
		/// Each const is copied into every call site at compile time, so changing a value means
		/// rebuilding its users.
		/// </summary>
		internal const string LicensedProductsKey = "VIRTOSOFTWARE_LICENSED_PRODUCTS";

		internal const string ProductKey = "Product";

		internal const string TypeKey = "Type";

		internal const string AssemblyKey = "Assembly";

		internal const string EncryptionKey = "YOUR_ENCRYPTION_KEY";

		internal const string EncryptionPassphrase = "YOUR_ENCRYPTION_PASSPHRASE";

		internal const string EnterpriseLicenseKey = "PriradorSoftwareEnterpriseLicense";

		internal const string UnlockTimeKey = "PriradorSoftwareEnterpriseLicenseUnlockTime";

		internal const string ELicenseKey = "ELicense";
	}
}
