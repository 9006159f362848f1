/*
 * Writes licensing messages to the SharePoint diagnostics log under one fixed category at
 * Monitorable severity.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public class PriradorTraceProvider
    {

        internal static void WriteTrace(string msg) {
            // When there is no local diagnostics service, the message is dropped.
            var diagnosticsService = SPDiagnosticsService.Local;
            if(diagnosticsService != null)
                diagnosticsService.WriteTrace(1, new SPDiagnosticsCategory("Prirador.Licesing", TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, msg);
        }
    }
}
