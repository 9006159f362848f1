/*
 * Sends messages and exceptions to DiagnosticsWriter and keeps a shared, lock-guarded buffer in
 * which log fragments collect as "msg; " pieces until they are flushed to the trace as one entry
 * or handed back to the caller. A hasError flag travels with the buffer and is reset whenever the
 * buffer is cleared or flushed. KanbanInfo is created in the static constructor and supplies the
 * version text used by LogInfoClear.
 */
using Microsoft.SharePoint.Administration;
using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace Prirador.KanbanTaskManager.Helpers
{
    public static class TraceProvider
    {
        private static KanbanAttribute _info;
        public static KanbanAttribute KanbanInfo
        {
            get
            {
                return _info;
            }
            private set
            {
                _info = value;
            }
        }
        static TraceProvider()
        {
            _sbldInfo = new StringBuilder();
            KanbanInfo = new KanbanAttribute();
        }
        public static void WriteTrace(string message)
        {
            DiagnosticsWriter.WriteDiagnostic(message);
        }

        public static void WriteTrace(Exception ex)
        {
            DiagnosticsWriter.WriteErrorDiagnostic(ex.ToString());
        }

        private static StringBuilder _sbldInfo;
        private static readonly object _sbldLock = new object();

        public static void LogInfoClear(bool addVersion = false)
        {
            lock (_sbldLock)
            {
                _sbldInfo.Clear();
                hasError = false;
                if (addVersion)
                {
                    _sbldInfo.AppendFormat("Assembly version {0}; ", KanbanInfo.KanbanVersion);
                }
            }
        }

        private static bool _hasError = false;
        public static bool hasError
        {
            get
            {
                return _hasError;
            }
            set
            {
                _hasError = value;
            }
        }
        public static string GetLogInfo(bool clear = true)
        {
            lock (_sbldLock)
            {
                string sbldInfoReturn;
                sbldInfoReturn = _sbldInfo.ToString();
                // LogInfoClear takes the same lock again, which works because the lock is
                // re-entrant on the same thread.
                if (clear) LogInfoClear();
                return sbldInfoReturn;
            }
        }
        public static void WriteLogInfo(string msg, bool append = true, bool finish = false)
        {
            lock (_sbldLock)
            {
                // With buffer "a; ", WriteLogInfo("b", append: false) traces "a; b; ", clears the
                // buffer, then the second block starts the new buffer with "b; "; with finish:
                // true the same call traces "a; b; " and leaves the buffer empty.
                if (!append | finish)
                {
                    if (!string.IsNullOrWhiteSpace(msg))
                    {
                        _sbldInfo.AppendFormat("{0}; ", msg);
                    }
                    WriteTrace(_sbldInfo.ToString());
                    _sbldInfo.Clear();
                    hasError = false;
                }
                if (!string.IsNullOrWhiteSpace(msg) && !finish)
                {
                    _sbldInfo.AppendFormat("{0}; ", msg);
                }
            }

        }




    }
}
