/*
 * Sends diagnostic text to the trace log through TraceProvider, turning an exception into its full
 * ToString text first. Each write registers the provider, writes one Monitorable entry tagged
 * "vscl" and unregisters again, so callers need no setup or teardown. Any exception thrown while
 * tracing is swallowed, so logging can never break the calling code.
 */
using System;

namespace Prirador.SharePoint.Cross_SiteLookupSelector
{
    static class LogHelper
    {
        internal static void WriteToLog(string msg)
        {
            WriteTrace(msg);
        }

        /// <summary>
        /// Uses ex.ToString(), so the type, message and stack trace all go into one entry.
        /// </summary>
        internal static void WriteToLog(Exception ex)
        {
            WriteToLog(ex.ToString());
        }

        // Trace
        private static void WriteTrace(string webPartName, string message)
        {
            try
            {
                // Registration and unregistration wrap every single write, so no provider state
                // stays open between calls.
                TraceProvider.RegisterTraceProvider();
                TraceProvider.WriteTrace(
                         TraceProvider.TagFromString("vscl"),
                         TraceProvider.TraceSeverity.Monitorable,
                         Guid.Empty,
                             "Prirador.SharePoint.Cross-SiteLookupSelector.dll",        // Feature Name/ Process Name
                             webPartName,                   // Class/Method Name
                             "Timer",                       // Web Name
                             message);
                TraceProvider.UnregisterTraceProvider();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The single-argument path used by both WriteToLog overloads; the class/method column is
        /// always the fixed label.
        /// </summary>
        private static void WriteTrace(string message)
        {
            try
            {
                TraceProvider.RegisterTraceProvider();
                TraceProvider.WriteTrace(
                         TraceProvider.TagFromString("vscl"),
                         TraceProvider.TraceSeverity.Monitorable,
                         Guid.Empty,
                             "Prirador.SharePoint.Cross-SiteLookupSelector.dll",        // Feature Name/ Process Name
                             "Prirador SharePoint Cross-Site Lookup",                  // Class/Method Name
                             "Timer",                       // Web Name
                             message);
                TraceProvider.UnregisterTraceProvider();
            }
            catch
            {
            }
        }
    }

}
