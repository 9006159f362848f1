namespace Prirador.SharePoint.ZipUtility
{
    using System;
    using System.Security.Cryptography;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using ZaltaVex.Licensing.v3;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Prirador.SharePoint.ZipUtility.Layouts.PriradorZipUtility;


    /// <summary>
    /// Writes to the server's diagnostic log under the "Prirador" category at Monitorable severity.
    /// </summary>
    internal static class TraceLogger
    {
        //Use this method for any messages
        internal static void WriteLog(string logStr)
        {
            // Runs elevated so the trace write uses the application pool identity.
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPDiagnosticsService diagSvc = SPDiagnosticsService.Local;
                if (diagSvc != null)
                {
                    SPDiagnosticsCategory category = new SPDiagnosticsCategory("Prirador", TraceSeverity.Monitorable, EventSeverity.Information);
                    // Every message uses event id 1 and gets the product prefix, so entries can be
                    // filtered in the log.
                    diagSvc.WriteTrace(1, category, TraceSeverity.Monitorable, "Prirador ZipUtility Log: " + logStr);
                }
            });
        }
        //Use this method for exceptions
        internal static void LogException(Exception e)
        {
            // ToString keeps the exception type, message, stack trace and inner exceptions.
            WriteLog(e.ToString());
        }

    }
}
