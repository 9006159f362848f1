/*
 * Writes messages to the SharePoint trace log through SPDiagnosticsService.Local. It tries first
 * under elevated privileges, then, if that attempt found no service, under the caller's own
 * identity. When neither attempt finds a service, the message is dropped without an error.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
namespace Prirador.CrossSiteLookup
{
    /// <summary>
    /// Writes to the SharePoint diagnostics log under the category "Prirador.VCL" at Unexpected
    /// severity.
    /// </summary>
    internal static class LogHelper
    {
        internal static void WriteToLog(string msg)
        {
            // isGood records whether the elevated attempt wrote the trace, so the second attempt
            // runs only when it did not.
            bool isGood = false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPDiagnosticsService svc = SPDiagnosticsService.Local;
                if (svc != null)
                {
                    svc.WriteTrace(1, new SPDiagnosticsCategory("Prirador.VCL", TraceSeverity.Unexpected, EventSeverity.Error),
                        TraceSeverity.Unexpected, msg);
                    isGood = true;
                }
            }
            );
            if (!isGood)
            {
                SPDiagnosticsService svc = SPDiagnosticsService.Local;
                if (svc != null)
                {
                    svc.WriteTrace(1, new SPDiagnosticsCategory("Prirador.VCL", TraceSeverity.Unexpected, EventSeverity.Error),
                        TraceSeverity.Unexpected, msg);
                    isGood = true;
                }
            }
        }
        /// <summary>
        /// Logs the full ToString text, so the type, message and stack trace are all kept.
        /// </summary>
        internal static void WriteToLog(Exception ex)
        {
            WriteToLog(ex.ToString());
        }
    }
}
