/*
 * Writes a message to the SharePoint diagnostics log under its own category at Monitorable
 * severity. It does nothing when the local diagnostics service is unavailable.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public class PriradorTraceProvider
    {

        internal static void WriteTrace(string msg)
        {
            var ds = SPDiagnosticsService.Local;
            if(ds != null)
                ds.WriteTrace(1, new SPDiagnosticsCategory("Prirador.Licesing", TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, msg);
            
        }

    }
}
