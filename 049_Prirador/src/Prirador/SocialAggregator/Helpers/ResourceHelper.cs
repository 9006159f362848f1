/*
 * Resolves localized strings from the Prirador.SocialAggregator resource file and builds layouts
 * URLs for its images. It also keeps the chosen localization for the current request in
 * HttpContext.Items, where later code in the same request can read it.
 */
using System;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Web.UI;

namespace Prirador.SocialAggregator.Helpers
{
    internal class ResourceHelper
    {
        private const string LocalizationKey = "__CurrentSocialAggregatorLocalization";
        private const string ResourcesKeyPrefix = "__PriradorSocialAggregatorResources_";
        internal const string LayoutsPath = "~/_layouts/15/Prirador.SocialAggregator/";
        internal const string LayoutsImagesPath = "~/_layouts/15/images/Prirador.SocialAggregator/";

        /// <summary>
        /// Uses the SharePoint web's language when a SharePoint context exists and falls back to
        /// the current thread culture otherwise, so it also works outside a page request.
        /// </summary>
        private static uint GetCurrentLcid()
        {
            return (SPContext.Current != null)
                    ? (uint)SPContext.Current.Web.Language
                    : (uint)System.Globalization.CultureInfo.CurrentCulture.LCID;
        }

        internal static String GetLocalizedString(String propertyName)
        {
            uint lCID = GetCurrentLcid();
            return SPUtility.GetLocalizedString(string.Format("$Resources:Prirador.SocialAggregator,{0}", propertyName), "Prirador.SocialAggregator", lCID);
        }

        internal static string ResolveImageUrl(Page page, string image)
        {
            return page.ResolveUrl(LayoutsImagesPath + image);
        }

        internal static void SetLocalization(string localization)
        {
            // The value lives only for the current request and needs HttpContext.Current. A second
            // call in the same request replaces the value, so the last caller wins.
            if (HttpContext.Current.Items.Contains(LocalizationKey))
                HttpContext.Current.Items[LocalizationKey] = localization;
            else
                HttpContext.Current.Items.Add(LocalizationKey, localization);
        }
    }
}
