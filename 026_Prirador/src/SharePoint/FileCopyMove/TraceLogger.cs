/*
 * Writes one text message to the SharePoint unified trace log under the "vfcm" category at
 * Monitorable severity; `SettingsListManager` uses it to record swallowed errors.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.FileCopyMove
{
    internal static class TraceLogger
    {
        internal static void LogTrace(string str)
        {
            var diagSvc = SPDiagnosticsService.Local;

            // `Local` can be `null`, and then the message is dropped without an error.
            if (diagSvc != null)
            {
                diagSvc.WriteTrace(
                    111,
                    new SPDiagnosticsCategory("vfcm",
                        TraceSeverity.Monitorable,
                        EventSeverity.Information),
                    TraceSeverity.Monitorable,
                    str, new object[] { });
            }
        }
    }
}
