/*
 * Asks the licensing web service for the latest published version of a solution package,
 * identified by its WSP name and the fixed SharePoint version string "2016".
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Rhino.Licensing;
using Prirador.Licensing.Registration;

namespace Prirador.CA.WLM.Helpers
{
    internal class VersionChecker
    {
        private const string loaderString = "2016";
        /// <summary>
        /// The service address comes from the Prirador.LicenseServer app setting, with a local
        /// default used when that setting is absent.
        /// </summary>
        private static readonly string chekerUrl = System.Configuration.ConfigurationManager.AppSettings["Prirador.LicenseServer"] ?? "http://127.0.0.1:8090/CheckSubscription.asmx";
        private const string chekerMethod = "GetProductLatestVersion";

        internal static string Verify(string wspName)
        {
            if (string.IsNullOrEmpty(wspName))
            {
                throw new ArgumentNullException("WSP Name");
            }
            Dictionary<string, string> paramDic = new Dictionary<string, string>();
            paramDic.Add("productWspName", wspName);
            paramDic.Add("spversion", loaderString);
            
            string versionString;

            // The reply is parsed as XML, and the text of its first node, which must be an
            // element, is the version. For example, an element holding 2.0.1 gives "2.0.1".
            versionString = ((XDocument.Parse(ActivationClient.PostForm(chekerUrl, chekerMethod, paramDic)).FirstNode) as XElement).Value;

            // The reply "NOT FOUND" becomes an empty string, so callers test for empty rather than
            // for that text.
            if (versionString == "NOT FOUND")
            {
                versionString = string.Empty;
            }
            return versionString;
        }
    }
}
