/*
 * Resolves a key from the Prirador.SharePoint.WorkflowMonitor resource file. The language is the
 * context web's Language inside SharePoint, and the thread's current culture LCID otherwise.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.Helpers
{
    public class ResourceHelper
    {
        public static UInt32 CurrentUICulture()
        {
            UInt32 lcid = SPContext.Current != null ? (UInt32)SPContext.Current.Web.Language : (UInt32)System.Globalization.CultureInfo.CurrentCulture.LCID;
            return lcid;
        }

        public static String GetLocalizedString(String resString)
        {
            UInt32 lcid = CurrentUICulture();
            return SPUtility.GetLocalizedString(String.Format("$Resources:Prirador.SharePoint.WorkflowMonitor,{0}", resString), "Prirador.SharePoint.WorkflowMonitor", lcid);
        }
    }
}
