/*
 * Writes licensing messages to the local SharePoint diagnostics trace under one fixed category,
 * doing nothing when this server has no local diagnostics service.
 */
using System.Security.Authentication;
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public class PriradorTraceProvider
    {
        internal static void WriteLicensingTrace(string message)
        {
            SPDiagnosticsService dsvc = SPDiagnosticsService.Local;

            if (dsvc != null)
            {
                // Each call builds a new category object with the same name and severities, and
                // every entry uses trace id 1.
                dsvc.WriteTrace(1, new SPDiagnosticsCategory("Prirador.Licesing", TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, message, new object[] { });
            }

        }

    }
}
