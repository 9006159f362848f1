/*
 * Keeps the licensing names the code shares: a registry key name, three attribute names, two
 * placeholder tokens, keys for an enterprise license and its unlock time, usage reporting and a
 * subscription, and one RSA public key.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using ZaltaVex.Licensing.v3;
using Rhino.Licensing;

namespace Prirador.Licensing.Helpers
{
    public static class Constants
    {
        internal const string EnterpriseLicenseRegistryKey = "VIRTOSOFTWARE_LICENSED_PRODUCTS";
        internal const string EnterpriseLicenseAttributeProduct = "Product";
        internal const string EnterpriseLicenseAttributeType = "Type";
        internal const string EnterpriseLicenseAttributeAssembly = "Assembly";
        internal const string EnterpriseLicenseVariable1 = "<ENTERPRISE_LICENSE_VARIABLE_1>";
        internal const string EnterpriseLicenseVariable2 = "<ENTERPRISE_LICENSE_VARIABLE_2>";
        
        internal const string EnterpriseLicenseName = "PriradorSoftwareEnterpriseLicense";
        internal const string EnterpriseLicenseValue = "PriradorSoftwareEnterpriseLicenseUnlockTime";
        internal const string ReportUsageKey = "ELicense";
        internal const string SubscriptionKey = "PriradorSubscriptionKey";
        /// <summary>
        /// Public RSA key in the .NET RSAKeyValue XML form that RSA.FromXmlString reads. It has no
        /// private parameters, so it can verify signatures but cannot create them.
        /// </summary>
        internal const string ProductPublicKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
