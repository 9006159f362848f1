/*
 * String constants for the licensing code: a products key name, three names labelled as nodes, two
 * signing seeds, four enterprise and subscription key names, and an RSA public key. Every member
 * is internal, so code outside this assembly cannot read any of them, even though the class itself
 * is public.
 */
using System;
using ZaltaVex.Licensing.v3;

namespace Prirador.Licensing.Helpers
{
    public static class Constants
    {
        internal const string LicensedProductsKey = "VIRTOSOFTWARE_LICENSED_PRODUCTS";
        internal const string ProductNode = "Product";
        internal const string TypeNode = "Type";
        internal const string AssemblyNode = "Assembly";

        /// <summary>
        /// The two seeds are separate values; any result derived from them changes if either string
        /// is edited.
        /// </summary>
        internal const string SigningSeedA = "SIGNING-SEED-A-PLACEHOLDER";
        internal const string SigningSeedB = "SIGNING-SEED-B-PLACEHOLDER";


        internal const string EnterpriseLicenseKey = "PriradorSoftwareEnterpriseLicense";
        internal const string EnterpriseUnlockTimeKey = "PriradorSoftwareEnterpriseLicenseUnlockTime";
        internal const string ELicenseKey = "ELicense";
        internal const string SubscriptionKeyName = "PriradorSubscriptionKey";


        /// <summary>
        /// Only the public half of an RSA key, in the RSAKeyValue XML layout with base64 Modulus
        /// and Exponent elements; it can verify signatures but cannot create them.
        /// </summary>
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
