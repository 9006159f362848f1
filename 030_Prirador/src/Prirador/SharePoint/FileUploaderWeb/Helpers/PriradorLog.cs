/*
 * Writes text or exception messages to the SharePoint diagnostics trace under a "Prirador"
 * category, adding a fixed label before each message; the exception overload logs the exception's
 * full ToString text.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.FileUploaderWeb.Helpers
{
    /// <summary>
    /// Service class for logs writing
    /// </summary>
    public class PriradorLog
    {

        internal static void WriteToLog(string msg)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPDiagnosticsService ds = SPDiagnosticsService.Local;
                // When no local diagnostics service is available, the message is dropped without
                // any error.
                if (ds != null)
                {
                    SPDiagnosticsCategory category = new SPDiagnosticsCategory("Prirador", TraceSeverity.Monitorable, EventSeverity.Information);
                    ds.WriteTrace(1, category, TraceSeverity.Monitorable, "Prirador Uploader Log: " + msg);
                }
            });
        }

        internal static void WriteToLog(Exception ex)
        {
            WriteToLog(ex.ToString());
        }
    }
}
