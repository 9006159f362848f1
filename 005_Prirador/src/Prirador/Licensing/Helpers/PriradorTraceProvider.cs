/*
 * Writes a licensing message to the SharePoint unified logging trace under one fixed category, at
 * Monitorable severity with trace id 1. It does nothing when the local diagnostics service is
 * unavailable.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public class PriradorTraceProvider
    {
        internal static void WriteLicensingTrace(string message)
        {
            var diag = SPDiagnosticsService.Local;
            if (diag != null)
            {
                diag.WriteTrace(
                    1,
                    new SPDiagnosticsCategory(
                        "Prirador.Licesing",
                        TraceSeverity.Monitorable,
                        EventSeverity.Information),
                    TraceSeverity.Monitorable,
                    message);
            }
        }
    }
}
