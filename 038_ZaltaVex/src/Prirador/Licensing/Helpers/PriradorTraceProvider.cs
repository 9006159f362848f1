/*
 * Sends diagnostic text to the SharePoint trace log under one fixed category; when no local
 * diagnostics service is available, the message is dropped without error.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public class PriradorTraceProvider
    {
        internal static void WriteTraceMessage(string message)
        {
            SPDiagnosticsService local = SPDiagnosticsService.Local;
            if (local != null)
            {
                local.WriteTrace(1u, new SPDiagnosticsCategory("Prirador.Licesing", TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, message);
            }
        }
    }
}
