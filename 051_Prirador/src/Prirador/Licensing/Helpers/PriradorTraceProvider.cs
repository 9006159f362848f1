/*
 * Writes developer trace messages to the SharePoint diagnostics log under one fixed category at
 * Monitorable severity, skipping the write when no local diagnostics service exists.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    /// <summary>
    /// Trace Service for Default logger
    /// </summary>
    public class PriradorTraceProvider
    {
        internal static void TraceToDeveloper(string message)
        {
            SPDiagnosticsService diagSvc = Microsoft.SharePoint.Administration.SPDiagnosticsService.Local;

            if (diagSvc != null)
            {
                diagSvc.WriteTrace(1,
                    new SPDiagnosticsCategory("Prirador.Licesing", TraceSeverity.Monitorable, EventSeverity.Information),
                    TraceSeverity.Monitorable,
                    message);
            }
        }
    }
}
