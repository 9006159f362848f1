using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.ADUserCreateClone
{
    /// <summary>
    /// Writes to the SharePoint trace log using the four-character category code "vucc".
    /// </summary>
    static class ErrorLog
    {
        internal static void LogWebPartEvent(string area, string messageToLog)
        {
            // Mono has no ETW (it cannot load TraceEventWriter): the host's log; the ETW write stays in a method of its own.
            if (SPDiagnosticsService.Local != null) { SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("vucc", TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, messageToLog); return; }
            Write();
            void Write() {
            using (TraceEventWriter l = new TraceEventWriter())
            {
                l.WriteTraceEventNamed(TraceEventWriter.ToFourCc("vucc"), TraceEventWriter.EventId.Query, "Prirador.SharePoint.ADUserCreateClone.dll", area, "Web Parts", messageToLog);
            }
            }
        }

        /// <summary>
        /// Same as LogWebPartEvent but with a fixed area name; messages are written under
        /// EventId.Query, not an error id.
        /// </summary>
        internal static void LogError(string messageToLog)
        {
            // Mono has no ETW (it cannot load TraceEventWriter): the host's log; the ETW write stays in a method of its own.
            if (SPDiagnosticsService.Local != null) { SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("vucc", TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, messageToLog); return; }
            Write();
            void Write() {
            using (TraceEventWriter l = new TraceEventWriter())
            {
                l.WriteTraceEventNamed(TraceEventWriter.ToFourCc("vucc"), TraceEventWriter.EventId.Query, "Prirador.SharePoint.ADUserCreateClone.dll", "Prirador AD User Create & Clone", "Web Parts", messageToLog);
            }
            }
        }



    }
}
