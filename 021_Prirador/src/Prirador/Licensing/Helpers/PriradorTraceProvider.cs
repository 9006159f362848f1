/*
 * Writes a licensing message to the SharePoint diagnostics trace under a fixed category at
 * Monitorable severity.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    /// <summary>
    /// Trace provider.
    /// </summary>
    public class PriradorTraceProvider
    {
        public static void WriteLicensingTrace(string message)
        {
            var svc = SPDiagnosticsService.Local;
            // With no local diagnostics service the message is silently dropped.
            if (svc != null)
            {
                svc.WriteTrace(1U, new SPDiagnosticsCategory("Prirador.Licesing", TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, message, new object[0]);
            }
        }
    }
}
