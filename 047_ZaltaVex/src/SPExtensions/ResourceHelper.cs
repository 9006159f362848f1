/*
 * Looks up localized strings from one fixed resource file. The language comes from the current
 * SharePoint web when a request context exists, otherwise from the thread culture.
 * GetLocalizedString calls CurrentUICulture to pick that language.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System;
using System.Globalization;

namespace SPExtensions
{
    public static class ResourceHelper
    {
        private static string ResourceFileName = "Prirador.SharePoint.WorkflowScheduler";

        public static uint CurrentUICulture()
        {
            uint langId = SPContext.Current == null
                ? (uint)CultureInfo.CurrentCulture.LCID
                : (uint)SPContext.Current.Web.Language;

            return langId;
        }
        public static string GetLocalizedString(string resString)
        {
            uint langId = CurrentUICulture();
            // The resource key is formed as "$Resources:file,key", and the same file name is also
            // passed separately.
            string res = SPUtility.GetLocalizedString(String.Format("$Resources:{0},{1}", ResourceFileName, resString),
                                                            ResourceFileName, langId);
            return res;
        }
    }
}
