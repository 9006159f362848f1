using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.AlertSendJob
{
    /// <summary>The alerts' log, written from its callers: each line goes to the ULS log.</summary>
    internal static class Logger
    {
        internal static void WriteLog(string message, bool isError, bool isInfo)
        {
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Prirador Alerts", TraceSeverity.Medium, EventSeverity.Information), isError ? TraceSeverity.Unexpected : TraceSeverity.Medium, message);
        }
    }
}
