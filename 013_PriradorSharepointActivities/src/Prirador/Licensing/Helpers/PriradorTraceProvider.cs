/*
 * Writes licensing messages to the SharePoint trace log at Monitorable severity under a fixed
 * category, and does nothing when there is no local diagnostics service.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public class PriradorTraceProvider
    {
        internal static void WriteLicensingTrace(string message)
        {
            SPDiagnosticsService local = SPDiagnosticsService.Local;
            if (local != null)
                local.WriteTrace(1U, new SPDiagnosticsCategory("Prirador.Licesing", TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, message, new object[0]);
        }
    }
}
