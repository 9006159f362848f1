/*
 * Writes a message to the SharePoint ULS trace log under the "VBCMWP" category at Monitorable
 * severity, and does nothing when no local diagnostics service is available.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.FileCopyMove.Helpers
{
    public class PriradorTraceProvider
    {
        internal static void TraceMessage(string message)
        {
            var service = Microsoft.SharePoint.Administration.SPDiagnosticsService.Local;
            if (service != null)
                service.WriteTrace(1, new SPDiagnosticsCategory("VBCMWP", TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, message, new object[0]);
        }
    }
}
