/*
 * Resolves resource keys from the Prirador.SharePoint.Cross-SiteLookupSelector resource file in
 * the current SharePoint web's language, falling back to the thread culture when no SharePoint
 * context exists.
 */
#region Using

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Globalization;

#endregion

namespace Prirador.SharePoint.Cross_SiteLookupSelector.Helpers
{
	public static class ResourceHelper
	{
        public static uint CurrentUICulture()
        {
            uint lcid = (uint)(SPContext.Current != null ? (int)SPContext.Current.Web.Language : CultureInfo.CurrentCulture.LCID);

            return lcid;
        }

        public static string GetLocalizedString(string resString)
        {
            uint lcid = ResourceHelper.CurrentUICulture();

            // Key "Title" becomes the token
            // "$Resources:Prirador.SharePoint.Cross-SiteLookupSelector,Title".
            return SPUtility.GetLocalizedString(string.Format("$Resources:Prirador.SharePoint.Cross-SiteLookupSelector,{0}", resString), "Prirador.SharePoint.Cross-SiteLookupSelector", lcid);
        }
	}
}
