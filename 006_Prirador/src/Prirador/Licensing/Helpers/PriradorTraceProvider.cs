/*
 * Writes a text message to the SharePoint unified log at Monitorable severity under a licensing
 * category.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public class PriradorTraceProvider
    {
        internal static void PriradorProductTrace(string text)
        {
            SPDiagnosticsCategory category = new SPDiagnosticsCategory("Prirador.Licesing", TraceSeverity.Monitorable, EventSeverity.Information);
            SPDiagnosticsService service = SPDiagnosticsService.Local;
            // If there is no local diagnostics service, the message is dropped.
            if (service != null)
            {
                service.WriteTrace(1, category, TraceSeverity.Monitorable, text);
            }
        }
    }
}
