/*
 * Sends licensing messages to the SharePoint trace log through the local diagnostics service,
 * under one fixed category at monitorable severity.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public class PriradorTraceProvider
    {
        internal static void WriteLicensingTrace(string message)
        {
            SPDiagnosticsService local = SPDiagnosticsService.Local;
            // If no local diagnostics service exists, the message is dropped without an error.
            if ((local != null))
            {
                local.WriteTrace(1u, new SPDiagnosticsCategory("Prirador.Licesing", TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, message, new object[0]);
            }
        }
    }
}
