/*
 * Registers script includes from the layouts Scripts folder once per page type and script name.
 * Each include always points to the minified file and carries the product version as a query
 * value, so a new version changes the URL and browsers fetch a fresh copy.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Web.Script.Serialization;
using System.Web.UI;
using Prirador.Licensing;
using System.Xml.Serialization;
using Prirador.SharePoint.FileDownloader.Model;

namespace Prirador.SharePoint.FileDownloader.Helpers
{
    public static class SourceHelper
    {
        public static string Version { get; private set; }

        /// <summary>
        /// The static constructor reads the product version once per application domain, before the
        /// first use of this class.
        /// </summary>
        static SourceHelper()
        {
            Version = ProductManager.GetProductVersion();
        }

        public static void RegisterScript(ClientScriptManager csm, Type pageType, string scriptName)
        {
            if (csm.IsClientScriptIncludeRegistered(pageType, scriptName)) return;
            string min = ".min";
            // For scriptName "main", this builds
            // "/_layouts/15/Prirador.SharePoint.FileDownloader/Scripts/main.min.js?v=" followed by
            // Version.
            var script = $"/_layouts/15/Prirador.SharePoint.FileDownloader/Scripts/{scriptName}{min}.js?v={Version}";
            csm.RegisterClientScriptInclude(pageType, scriptName, script);
        }
    }
}
