/*
 * Writes a message to the SharePoint trace log under a fixed category at Monitorable severity, and
 * does nothing when no local diagnostics service exists.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public class PriradorTraceProvider
    {
        internal static void LogMessage(string message)
        {
            var diag = SPDiagnosticsService.Local;
            if (diag == null) return;
            diag.WriteTrace(1, new SPDiagnosticsCategory("Prirador.Licesing", TraceSeverity.Monitorable, EventSeverity.Information),
                TraceSeverity.Monitorable, message);
        }
    }
}
