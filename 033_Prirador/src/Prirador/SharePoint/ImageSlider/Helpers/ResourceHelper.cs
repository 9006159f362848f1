/*
 * Resolves localized strings from a single SharePoint resource file. The language comes from the
 * current web when a SharePoint context exists, and from the thread culture otherwise.
 */
using System;
using Microsoft.SharePoint;
using System.Globalization;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.ImageSlider.Helpers
{
    public class ResourceHelper
    {
        private static string RESOURCE_FILE_NAME = "Prirador.SharePoint.ImageSlider";

        public static uint CurrentUICulture()
        {
            // With no SharePoint request context this falls back to CurrentCulture, not
            // CurrentUICulture, so formatting culture settings pick the language.
            if (SPContext.Current == null)
            {
                return (UInt32)CultureInfo.CurrentCulture.LCID;
            }
            else
            {
                return SPContext.Current.Web.Language;
            }
        }

        public static string GetLocalizedString(string resString)
        {
            uint LCID = CurrentUICulture();
            // Builds the "$Resources:file,key" token form that SPUtility resolves, e.g.
            // "$Resources:Prirador.SharePoint.ImageSlider,Title".
            string temp = String.Format("$Resources:{0},{1}",RESOURCE_FILE_NAME,resString);
            // The resource file name is passed again as the default file for SPUtility to use with
            // the chosen LCID.
            return SPUtility.GetLocalizedString(temp,RESOURCE_FILE_NAME,LCID);            
        }
    }
}
