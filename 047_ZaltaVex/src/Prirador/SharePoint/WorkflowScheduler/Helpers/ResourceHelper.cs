using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Globalization;

namespace Prirador.SharePoint.WorkflowScheduler.Helpers
{
    public static class ResourceHelper
    {
        /// <summary>
        ///  We use a constant for the resource file name instead of declaring it inline,
        ///  because it's easier to reference it from multiple locations in the code.
        /// </summary>
        private static string resxFileName = "Prirador.SharePoint.WorkflowScheduler";

        public static uint CurrentUICulture()
        {
            // Falls back to the thread culture outside a SharePoint request, for example in a
            // timer job, where SPContext.Current is null.
            var lcid = SPContext.Current == null
                ? CultureInfo.CurrentCulture.LCID
                : (int)SPContext.Current.Web.Language;

            return (uint)lcid;
        }

        /// <summary>
        /// Gets the localized string.
        /// </summary>
        /// <param name="resString">The string value to localize. It is case sensitive.</param>
        /// <returns>The localized string for the specified value.</returns>
        public static string GetLocalizedString(string resString)
        {
            var lcid = CurrentUICulture();
            // Builds a token such as "$Resources:Prirador.SharePoint.WorkflowScheduler,Title" for
            // the key "Title"; the key is case sensitive.
            string key = string.Format("$Resources:{0},{1}", resxFileName, resString);
            return SPUtility.GetLocalizedString(key, resxFileName, lcid);
        }
    }
}
