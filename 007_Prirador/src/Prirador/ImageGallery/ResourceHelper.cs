using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Globalization;

namespace Prirador.ImageGallery
{
    public class ResourceHelper
    {
        private static string resourceBaseName = @"PriradorImageGalleryLocalization";
        
        /// <summary>
        /// Get current UI culture
        /// </summary>
        /// <returns>Culture lcid</returns>
        public static uint CurrentUICulture()
        {
            // Inside a SharePoint request the site's language wins; outside one (no SPContext) the
            // thread's current culture LCID is used instead.
            return SPContext.Current != null ? SPContext.Current.Web.Language : (uint)CultureInfo.CurrentCulture.LCID;
        }

        /// <summary>
        /// Get Localized string from resource file
        /// </summary>
        /// <param name="resString">Resource key</param>
        /// <returns>Localized string</returns>
        public static string GetLocalizedString(string resString)
        {
            uint uiCulture = CurrentUICulture();
            // Builds a "$Resources:PriradorImageGalleryLocalization,key" expression so SPUtility
            // resolves the key from that resource file in the chosen language.
            return SPUtility.GetLocalizedString("$Resources:" + string.Format("{0},{1}", resourceBaseName, resString), resourceBaseName, uiCulture);
        }
    }
}
