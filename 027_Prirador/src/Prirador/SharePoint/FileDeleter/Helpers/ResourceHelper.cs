/*
 * Looks up localized strings for the file deleter. The language comes from the current SharePoint
 * web when a SharePoint context exists, and from the thread's culture otherwise.
 */
using System.Web.Configuration;
using System.Globalization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.FileDeleter.Helpers
{
    public class ResourceHelper
    {
        public static uint CurrentUICulture()
        {
            uint lcid;
            // Outside a SharePoint request SPContext.Current is null, and the fallback then reads
            // CultureInfo.CurrentCulture, not CurrentUICulture.
            lcid = SPContext.Current != null ?
                SPContext.Current.Web.Language : (uint)CultureInfo.CurrentCulture.LCID;
            return lcid;
        }

        public static string GetLocalizedString(string resString)
        {
            uint lcid = CurrentUICulture();
            // Looks the key up in the Prirador.SharePoint.FileDeleter resource file for that LCID.
            return SPUtility.GetLocalizedString(string.Format("$Resources:Prirador.SharePoint.FileDeleter,{0}", resString), "Prirador.SharePoint.FileDeleter", lcid);
        }
    }
}
