using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Prirador.Helpers
{
    /// <summary>
    /// Access to the localized resources of Bulk Edit (the resource file Prirador.SharePoint.BulkEdit).
    /// </summary>
    public class ResourceHelper
    {
        public static uint CurrentUICulture()
        {
            return SPContext.Current.Web.Language;
        }

        public static string GetLocalizedString(string resString)
        {
            return SPUtility.GetLocalizedString(string.Format("$Resources:Prirador.SharePoint.BulkEdit,{0}", resString), "Prirador.SharePoint.BulkEdit", CurrentUICulture());
        }
    }
}
