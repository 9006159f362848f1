/*
 * Writes messages to the SharePoint unified logging service under a fixed category, with the
 * Monitorable severity and a fixed prefix. The write runs with elevated privileges, so it does not
 * depend on the current user's rights. LogException logs an exception's full text through the same
 * path.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.TraceProvider
{
    internal static class TraceLogger
    {
        internal static void WriteTraceElevated(string message)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate
                                                     {
                                                         var diagnostics = SPDiagnosticsService.Local;
                                                         // With no local diagnostics service, the message is
                                                         // silently dropped.
                                                         if (diagnostics != null)
                                                         {
                                                             var category = new SPDiagnosticsCategory("Prirador", 
                                                                 TraceSeverity.Monitorable, 
                                                                 EventSeverity.Information);
                                                             diagnostics.WriteTrace(1, category,
                                                                                    TraceSeverity.Monitorable,
                                                                                    "Prirador PivotView Log: " + message);
                                                         }
                                                     });
        }

        internal static void LogException(System.Exception ex)
        {
            // ToString() includes the type, message, inner exceptions and stack trace.
            WriteTraceElevated(ex.ToString());
        }
    }
}
