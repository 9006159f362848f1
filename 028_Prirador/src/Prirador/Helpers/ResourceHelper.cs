/*
 * Builds a resource expression from a key and resolves it through SharePoint in the language of
 * the current web.
 */
using Microsoft.SharePoint.Utilities;
using System.Linq;
using Microsoft.SharePoint;

namespace Prirador.Helpers
{
    public class ResourceHelper
    {
        /// <summary>
        /// Reads SPContext.Current, so it works only inside a SharePoint request context.
        /// </summary>
        public static uint CurrentUICulture()
        {
            // gets culture from current web
            return SPContext.Current.Web.Language;
        }

        public static string GetLocalizedString(string resString)
        {
            uint culture = CurrentUICulture();
            return SPUtility.GetLocalizedString(
                string.Format("$Resources:Prirador.SharePoint.FileDownloader,{0}", resString),
                "Prirador.SharePoint.Cross-SiteLookupSelector", culture);
        }
    }
}
