using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Globalization;

namespace Prirador.SharePoint.FileCopyMove.Helpers
{
    /// <summary>
    /// This is class is used to retrieve resource values based on 
    /// the active user languages
    /// </summary>
    public class ResourceHelper
    {
        /// <summary>
        /// function to get the current user 
        /// from CurrentCultureContext
        /// </summary>
        public static uint CurrentUICulture()
        {
            // Outside a SharePoint request, such as timer jobs, this falls back to the thread
            // culture LCID instead of the web language.
            if (SPContext.Current != null)
            {
                return SPContext.Current.Web.Language;
            }
            else
            {
                return (uint)CultureInfo.CurrentCulture.LCID;
            }
        }
        /// <summary>
        /// functio to retrieve the resource value
        /// </summary>
        /// <param name="resString"></param>
        /// <returns></returns>
        public static string GetLocalizedString(string resString)
        {
            uint lcid = CurrentUICulture();
            // This builds a "$Resources:file,key" expression against the
            // Prirador.SharePoint.FileCopyMove resource file in the given language.
            return SPUtility.GetLocalizedString("$Resources:Prirador.SharePoint.FileCopyMove," + resString,
                                                        "Prirador.SharePoint.FileCopyMove",
                                                        lcid);
        }
    }
}
