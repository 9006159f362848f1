using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.PasswordExpiration
{
    /// <summary>
    /// Localization and licence helpers, written from their callers after 036's LocalizationHelper.
    /// Texts come from the part's layouts folder, &lt;localization&gt;.xml (&lt;resources&gt;&lt;resource id="Key"&gt;text&lt;/resource&gt;&lt;/resources&gt;),
    /// read once a request; a key that the file lacks, or a call outside a request, stands for its own text.
    /// </summary>
    internal static class ResourceHelper
    {
        private const string localStorageKey = "__CurrentPELocalization";
        private const string localResourceKey = "__PriradorPEResources_";
        private const string webpArtURL = "~/_layouts/15/PriradorPasswordExpiration/";

        public static void SetLocalization(string words)
        {
            if (System.Web.HttpContext.Current != null)
                System.Web.HttpContext.Current.Items[localStorageKey] = words;
        }

        /// <summary>
        /// With no localization set on the request (the web part reads its default template when it is built,
        /// before its OnInit sets one), the web part's default, "1033.English", is read.
        /// </summary>
        public static string GetLocalizedString(string Key)
        {
            var context = System.Web.HttpContext.Current;
            if (context == null) return Key;
            string words = context.Items[localStorageKey] as string;
            if (string.IsNullOrEmpty(words)) words = "1033.English";
            var resources = context.Items[localResourceKey + words] as Dictionary<string, string>;
            if (resources == null)
            {
                resources = new Dictionary<string, string>();
                try
                {
                    var xDoc = new System.Xml.XmlDocument { XmlResolver = null };
                    xDoc.Load(context.Server.MapPath(webpArtURL + words + ".xml"));
                    foreach (System.Xml.XmlNode resource in xDoc.DocumentElement.ChildNodes)
                        if (resource.Attributes?["id"] != null)
                            resources[resource.Attributes["id"].Value] = resource.InnerText;
                }
                catch { }
                context.Items[localResourceKey + words] = resources;
            }
            string value;
            return resources.TryGetValue(Key, out value) ? value : Key;
        }

        internal static string GetFileVersion()
        {
            object[] attributes = typeof(ResourceHelper).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false);
            return attributes.Length > 0 ? ((System.Reflection.AssemblyFileVersionAttribute)attributes[0]).Version : "";
        }

        /// <summary>
        /// True when the licence check failed (the callers then hide their UI); the banner is added to the control.
        /// </summary>
        internal static bool CheckLicense(Control control, bool withAdd)
        {
            var ph = new PlaceHolder();
            bool ok = new VLicense().CheckLicense(ph);
            if (!ok || ph.Controls.Count > 0)
                control.Parent.Controls.AddAt(control.Parent.Controls.IndexOf(control), ph);
            return !ok;
        }
    }

    internal static class TraceWriter
    {
        public static void WriteDiagnosticTrace(string message)
        {
            Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(message);
        }
    }
}
