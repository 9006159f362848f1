/*
 * Writes a message to the SharePoint diagnostics trace log under the "VBEWP" category at
 * Monitorable severity, doing nothing when the local diagnostics service is null.
 */
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileDeleter.Helpers
{
    public class PriradorTraceProvider
    {
        internal static void LogToSharepointPortalDiagnostics(string errorMessage)
        {
            SPDiagnosticsService local = SPDiagnosticsService.Local;
            if (local != null)
            {
                local.WriteTrace(1U, new SPDiagnosticsCategory("VBEWP", TraceSeverity.Monitorable, EventSeverity.Information),
                    TraceSeverity.Monitorable, errorMessage);
            }
        }
    }
}
