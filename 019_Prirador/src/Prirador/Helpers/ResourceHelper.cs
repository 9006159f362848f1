using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.BulkCheckIn.UI.WebControls.WebParts;
using Microsoft.SharePoint.Utilities;
using System.Resources;

namespace Prirador.Helpers
{
    /// <summary>
    /// Access to the localized resources
    /// </summary>
    public class ResourceHelper
    {
        /// <summary>
        /// Get LCID from the current context
        /// </summary>
        /// <returns></returns>
        public static uint CurrentUICulture()
        {
            // Returns the context web's language LCID, not the thread's UI culture. It needs
            // SPContext.Current, which exists only inside a SharePoint request.
            return SPContext.Current.Web.Language;
        }

        /// <summary>
        /// get the string name from the resources
        /// </summary>
        /// <param name="resString"></param>
        /// <returns></returns>
        public static string GetLocalizedString(string resString)
        {
            var culture = ResourceHelper.CurrentUICulture();
            // Example: "Site_Url" is looked up as
            // "$Resources:Prirador.SharePoint.BulkCheckIn,Site_Url" in the web's language.
            var text = SPUtility.GetLocalizedString(string.Format("$Resources:Prirador.SharePoint.BulkCheckIn,{0}", resString), "Prirador.SharePoint.BulkCheckIn", culture);
            return text;
        }
    }
}
