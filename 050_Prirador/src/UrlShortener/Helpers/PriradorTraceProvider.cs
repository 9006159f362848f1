/*
 * Writes a message to the SharePoint diagnostics log under a category named VURLS with Monitorable
 * severity and event id 1. Nothing is written when no local diagnostics service is available.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.UrlShortener.Helpers
{
    class PriradorTraceProvider
    {
        internal static void WriteTrace(string msg)
        {
            SPDiagnosticsService diag = SPDiagnosticsService.Local;
            if (diag!=null)
            {
                diag.WriteTrace(
                1, new SPDiagnosticsCategory("VURLS",
                TraceSeverity.Unexpected, EventSeverity.Information),
                Microsoft.SharePoint.Administration.TraceSeverity.Monitorable, msg);
            }
        }
    }
}
