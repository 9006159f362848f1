using Microsoft.SharePoint;

namespace Prirador.SharePoint.ADUserCreateClone
{
    /// <summary>
    /// Writes to the SharePoint trace log using the four-character category code "vucc".
    /// </summary>
    static class ErrorLog
    {
        internal static void LogWebPartEvent(string area, string messageToLog)
        {
            using (TraceEventWriter l = new TraceEventWriter())
            {
                l.WriteTraceEventNamed(TraceEventWriter.ToFourCc("vucc"), TraceEventWriter.EventId.Query, "Prirador.SharePoint.ADUserCreateClone.dll", area, "Web Parts", messageToLog);
            }
        }

        /// <summary>
        /// Same as LogWebPartEvent but with a fixed area name; messages are written under
        /// EventId.Query, not an error id.
        /// </summary>
        internal static void LogError(string messageToLog)
        {
            using (TraceEventWriter l = new TraceEventWriter())
            {
                l.WriteTraceEventNamed(TraceEventWriter.ToFourCc("vucc"), TraceEventWriter.EventId.Query, "Prirador.SharePoint.ADUserCreateClone.dll", "Prirador AD User Create & Clone", "Web Parts", messageToLog);
            }
        }



    }
}
