/*
 * Holds the string constants that the licensing code shares: XML element names, property key names
 * for an enterprise license and its unlock time, a farm key name, key material, and an RSA public
 * key in XML form. Every member is internal and const, so only this assembly can use them.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using ZaltaVex.Licensing.v3;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Web.UI.HtmlControls;
using Prirador.LicensingInfrastructure;
using Microsoft.Win32;
using System.Web;
using Microsoft.SharePoint.Client;
using System.Security.Principal;
using System.Security.Permissions;
using System.Resources;

namespace Prirador.Licensing.Helpers
{
    public static class Constants
    {
        internal const string FarmKey = "TORBEREL_LICENSED_PRODUCTS";
        internal const string ProductXml = "Product";
        internal const string TypeXml = "Type";
        internal const string AssemblyXml = "Assembly";
        internal const string RgbIV = "<ENCRYPTION_IV>";
        internal const string EncryptedKey = "<ENCRYPTION_KEY>";
        /// <summary>
        /// Readers and writers of these properties must use exactly the same strings, or they will
        /// not find each other's values.
        /// </summary>
        internal const string EnterprisePropertyName = "TorbeRelEnterpriseLicense";
        internal const string EnterpriseUnlockTimePropertyName = "TorbeRelEnterpriseLicenseUnlockTime";
        internal const string EnterpriseClassName = "ELicense";
        internal const string SubscriptionServerPropertyKey = "PriradorSubscriptionKey";
        /// <summary>
        /// Uses the XML layout that RSA.FromXmlString reads, with only Modulus and Exponent and no
        /// private parameters, so it can verify signatures but cannot create them.
        /// </summary>
        internal const string SubscriptionPublicKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    }
}
