/*
 * Writes messages to the SharePoint diagnostics log under the category "VBFD" at high severity. It
 * does nothing when no local diagnostics service exists.
 */
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;


namespace Prirador.SharePoint.FileDownloader.Helpers
{
    public class TraceProvider
    {
        internal static void WriteTrace(string message)
        {
            var traceService = SPDiagnosticsService.Local;
            if (traceService != null)
            {
                // Each entry uses id 1 and the same category, so all messages from this class are
                // grouped together in the log.
                traceService.WriteTrace(1, new SPDiagnosticsCategory("VBFD", TraceSeverity.High, EventSeverity.Error), TraceSeverity.High, message);
            }
        }

        internal static void LogError(Exception error)
        {
            // A null error is ignored instead of being logged.
            if (error != null)
                WriteTrace(error.ToString());
        }
    }
}
