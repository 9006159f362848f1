/*
 * Writes messages to the SharePoint trace log under one fixed category at Monitorable severity,
 * with a marker prefix on each. Exceptions are logged as their full ToString text.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;

namespace Prirador.SharePoint.WorkflowScheduler
{
    public static class LogHelper
    {
        public static void WriteToLog(string msg)
        {
            // Runs elevated so the write succeeds for users who lack rights to the diagnostics
            // service.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPDiagnosticsService diagSvc = SPDiagnosticsService.Local;
                // When there is no local diagnostics service, the message is dropped without
                // error.
                if (diagSvc == null)
                    return;

                var diagCat = new SPDiagnosticsCategory("Prirador.WorkflowScheduler", TraceSeverity.Monitorable, EventSeverity.Information);
                diagSvc.WriteTrace(1, diagCat, TraceSeverity.Monitorable, "PriradorLog: " + msg);
            });
        }

        internal static void LogException(Exception ex)
        {
            WriteToLog(ex.ToString());
        }
    }
}
