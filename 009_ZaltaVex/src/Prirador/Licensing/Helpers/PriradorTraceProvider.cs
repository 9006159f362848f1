/*
 * Writes licensing messages to the SharePoint diagnostics trace log under one fixed category, at
 * Monitorable severity.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public class PriradorTraceProvider
    {
        internal static void WriteTrace2(string message)
        {
            var diagnosticsService = SPDiagnosticsService.Local;
            // When there is no local diagnostics service, the message is silently dropped.
            if (diagnosticsService != null)
            {
                diagnosticsService.WriteTrace(1,
                                              new SPDiagnosticsCategory("Prirador.Licesing", TraceSeverity.Monitorable, EventSeverity.Information),
                                              TraceSeverity.Monitorable, message, new object[0]);
            }
        }
    }
}
