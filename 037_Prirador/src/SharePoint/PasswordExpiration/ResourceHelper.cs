using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.PasswordExpiration
{
    /// <summary>
    /// Localization and licence helpers, written from their callers after 036's LocalizationHelper.
    /// The part ships no resource files: a key stands for its own text.
    /// </summary>
    internal static class ResourceHelper
    {
        private const string localStorageKey = "__CurrentPELocalization";

        public static void SetLocalization(string words)
        {
            if (System.Web.HttpContext.Current != null)
                System.Web.HttpContext.Current.Items[localStorageKey] = words;
        }

        public static string GetLocalizedString(string Key)
        {
            return Key;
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
