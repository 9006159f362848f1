/*
 * Writes a message to the SharePoint trace log under one fixed category at Monitorable severity,
 * and does nothing when no local diagnostics service is available, so callers never need to check
 * for it.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.ImageGallery
{
    class DiagnosticsLogger
    {
        internal static void Log(string message)
        {
            SPDiagnosticsService diagSvc = SPDiagnosticsService.Local;
            if (diagSvc != null)
            {
                diagSvc.WriteTrace(
                  1,
                  new SPDiagnosticsCategory("PriradorImgGlr", TraceSeverity.Monitorable, EventSeverity.Information),
                  TraceSeverity.Monitorable,
                  message);
            }

        }
    }
}
