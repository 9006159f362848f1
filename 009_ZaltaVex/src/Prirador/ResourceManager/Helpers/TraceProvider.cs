/*
 * Writes messages to the SharePoint ULS trace log and keeps an in-memory buffer that gathers
 * several messages into one trace entry. WriteTrace passes messages straight to DiagnosticsLogger.
 * WriteLogInfo appends to the shared StringBuilder and flushes it as one trace when told to finish
 * or replace. One lock guards both the buffer and the hasError flag, and each flush or clear
 * resets that flag.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Text;

namespace Prirador.ResourceManager.Helpers
{
    public static class TraceProvider
    {
        private static bool _hasError = false;
        public static void WriteTrace(string message)
        {
            DiagnosticsLogger.WriteInfoTrace(message);
        }

        public static void WriteTrace(Exception ex)
        {
            DiagnosticsLogger.WriteErrorTrace(ex.ToString());
        }

        private static StringBuilder LogInfo = new StringBuilder();
        private static readonly object LogInfoLock = new object();

        public static void LogInfoClear()
        {
            lock (LogInfoLock)
            {
                LogInfo.Clear();
                // Goes through the property, which takes the same lock again; Monitor locks are
                // re-entrant, so this does not deadlock.
                hasError = false;
            }
        }

        public static bool hasError
        {
            get { lock (LogInfoLock) { return _hasError; } }
            set { lock (LogInfoLock) { _hasError = value; } }
        }

        public static string GetLogInfo(bool clear = true)
        {
            lock (LogInfoLock)
            {
                // The text is copied before clearing, so the caller still gets the full log.
                string logInfo = LogInfo.ToString();
                if (clear)
                {
                    LogInfoClear();
                }

                return logInfo;
            }
        }

        public static void WriteLogInfo(string msg, bool append = true, bool finish = false)
        {
            lock (LogInfoLock)
            {
                // flag to clear current log info
                bool clear = !append || finish;

                // Flushes when replacing (append false) or finishing: msg is added last, the whole
                // buffer goes out as one trace, and the buffer and error flag are reset. E.g. "a",
                // then "b", then "c" with finish true traces "a; b; c; ".
                if (clear)
                {
                    if (!string.IsNullOrWhiteSpace(msg))
                        LogInfo.AppendFormat("{0}; ", msg);
                    WriteTrace(LogInfo.ToString());
                    LogInfo.Clear();
                    hasError = false;
                }

                if (string.IsNullOrWhiteSpace(msg)) return;
                // A finish call stops here, leaving the buffer empty after its flush.
                if (finish) return;

                LogInfo.AppendFormat("{0}; ", msg);
            }
        }

    }

    internal static class DiagnosticsLogger
    {
        public static string DiagnosticsArea = "Prirador.Kanban";
        /// <summary>
        /// Both categories share one area name and differ only in severity: Monitorable/Information
        /// for info traces, High/Error for errors.
        /// </summary>
        static SPDiagnosticsCategory traceCategory = new SPDiagnosticsCategory(DiagnosticsArea, TraceSeverity.Monitorable, EventSeverity.Information);
        static SPDiagnosticsCategory traceCategoryError = new SPDiagnosticsCategory(DiagnosticsArea, TraceSeverity.High, EventSeverity.Error);

        internal static void WriteInfoTrace(string message)
        {
            // Tracing failures and a missing local diagnostics service are swallowed, so a logging
            // problem does not reach the caller.
            try
            {
                var svc = SPDiagnosticsService.Local;
                if (svc != null)
                {
                    svc.WriteTrace(1, traceCategory, TraceSeverity.Monitorable, message);
                }
            }
            catch (Exception)
            { }
        }

        internal static void WriteErrorTrace(string message)
        {
            try
            {
                var svc = SPDiagnosticsService.Local;
                if (svc != null)
                {
                    svc.WriteTrace(1, traceCategoryError, TraceSeverity.High, message);
                }
            }
            catch (Exception)
            { }
        }
    }
}
