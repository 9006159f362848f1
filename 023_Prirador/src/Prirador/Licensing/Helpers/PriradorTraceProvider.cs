/*
 * Writes license messages to the SharePoint trace log with trace id 1, under one fixed diagnostics
 * category, at Monitorable severity.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;


namespace Prirador.Licensing.Helpers
{
    public class PriradorTraceProvider
    {
        internal static void WriteLicenseTrace(string message)
        {
            var diagnosticsService = SPDiagnosticsService.Local;
            // When there is no local diagnostics service, the message is dropped and no exception
            // is thrown.
            if (diagnosticsService != null)
                diagnosticsService.WriteTrace(1,
                                           new SPDiagnosticsCategory("Prirador.Licesing",
                                                                     TraceSeverity.Monitorable, EventSeverity.Information),
                                           TraceSeverity.Monitorable, message);
        }
    }
}
