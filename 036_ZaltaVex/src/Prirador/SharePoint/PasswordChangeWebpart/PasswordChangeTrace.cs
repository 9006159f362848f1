using System;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Diagnostics.Eventing;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.PasswordChangeWebpart
{
    /// <summary>
    /// Writes diagnostics and swallows every exception, so logging can never break the page.
    /// </summary>
    internal static class PasswordChangeTrace
    {
        internal static void LogEtwEvent(string compName, string eventText)
        {
            try
            {
                // The provider's constructor reads SPFarm.Local, so this can throw outside a farm;
                // the catch below absorbs that.
                using (TraceEventProvider vvETW = new TraceEventProvider())
                {
                    vvETW.WriteTraceEvent(TraceEventProvider.ToFourCc("vspc"), TraceEventProvider.TraceCategory.Trace, "Prirador.SharePoint.PasswordChangeWebPart.dll", compName, "Web Parts", eventText);
                }
            }
            catch {
            }
        }


        /// <summary>
        /// Записать в журнал ошибок SharePoint
        /// </summary>
        /// <param name="eventText"></param>
        internal static void LogDiagnostic(string eventText)
        {
            try
            {
                // Uses the SharePoint diagnostics service when it is available and falls back to
                // raw ETW otherwise.
                if (SPDiagnosticsService.Local != null)
                {
                    SPDiagnosticsService.Local.WriteTrace(1U, new SPDiagnosticsCategory("PriradorPasswordChange", TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, eventText);
                }
                else
                {
                    LogEtwEvent("Prirador Sharepoint Password Change", eventText);
                }
            }
            catch { }
        }
    }



    /// <summary>
    /// ETW provider registered on the farm's trace session GUID that writes TraceRecord payloads
    /// directly.
    /// </summary>
    internal class TraceEventProvider : System.Diagnostics.Eventing.EventProvider
    {
        // Constants
        private const uint EVENT_TRACE_FLAG_THREAD = 0x00000002;   // thread start & end
        private const uint EVENT_TRACE_FLAG_ALL = 0xffffffff;
        private const string _ETW_FLUSH_EVENTNAME = @"Global\Tracing_Service_Flush_Event";

        public enum TraceCategory : byte
        {
            Alert = (byte)1,
            Error = (byte)4,
            Warning = (byte)7,
            Notice = (byte)8,
            Information = (byte)10,
            Trace = (byte)15,
            Debug = (byte)18,
            Detail = (byte)20,
            Verbose = (byte)50,
            Extended = (byte)100,
            Maximum = (byte)200,
        };

        // This is the static process name (without the .exe), used as the event source.
        private static string _procName = Process.GetCurrentProcess().ProcessName;

        /// <summary>
        /// Zero matches no named TraceCategory; it is used only for flush events.
        /// </summary>
        private const TraceCategory defETWType = (TraceCategory)0;

        // Methods
        public TraceEventProvider()
            : base(Microsoft.SharePoint.Administration.SPFarm.Local.TraceSessionGuid)
        {
        }

        /// <summary>
        /// Generates an indefinite flush event signal.
        /// </summary>
        private void SetFlushEvent()
        {
            // uint.MaxValue as the event id and the Flush flag mark the record as a flush request
            // rather than a message.
            PackAndWriteToETW(MessageFlags.Flush, uint.MaxValue, TraceEventProvider.defETWType, "", "", "", " ");
        }

        private void WriteRawToEventLog(TraceCategory eType, TraceRecord message)
        {
            // Only the level byte carries the category; the id, version, channel, opcode, task and
            // keywords are all zero.
            EventDescriptor descriptor = new EventDescriptor(0, 0, 0, (byte)eType, (byte)0, 0, 0L);
            using (NativeRecordBuffer pArg = new NativeRecordBuffer(message))
            {
                using (NativeDataDescriptor data = new NativeDataDescriptor(pArg))
                {
                    // The payload is one data descriptor pointing at the marshalled record; a
                    // failure is only written to the console.
                    if (!WriteEvent(ref descriptor, 1, data.pointer))
                    {
                        Console.WriteLine("Failed to call WriteEvent for real payload {0}", Marshal.GetLastWin32Error());
                    }
                }
            }
        }

        /// <summary>
        /// Builds the trace record, splitting long messages into parts, then issues it via WriteEvent.  No guarantee that the
        /// event has actually been written to the log.
        /// </summary>
        private void PackAndWriteToETW(MessageFlags eFlag, uint id, TraceCategory eType, string strCategory, string strEventText1, string strEventText2, string strEventText3)
        {
            TraceRecord message = new TraceRecord();
            // Size is the marshalled size of the struct, fixed-length strings included, not the
            // length of the text.
            message.Size = (ushort)Marshal.SizeOf(typeof(TraceRecord));
            message.Version = 2;
            message.EventId = id;
            message.Timestamp = DateTime.Now.ToFileTime();
            message.Source = strCategory;
            message.Category = strEventText1;
            message.Title = strEventText2;

            // Text of up to 800 characters goes out as a single record; longer text is split into
            // 800-character chunks flagged First, Middle or Last. For example, 2000 characters
            // gives 800 marked First, 800 marked Middle and 400 marked Last.
            if ((strEventText3 == null) || (strEventText3.Length <= TraceRecord.MAX_TRACE_LENGTH))
            {
                message.Message = strEventText3;
                message.Flags = eFlag;
                this.WriteRawToEventLog(eType, message);
            }
            else
            {
                for (int i = 0; i < strEventText3.Length; i += TraceRecord.MAX_TRACE_LENGTH)
                {
                    // The last chunk takes whatever remains, so no chunk is ever longer than
                    // MAX_TRACE_LENGTH.
                    int length = Math.Min(TraceRecord.MAX_TRACE_LENGTH, strEventText3.Length - i);
                    message.Message = strEventText3.Substring(i, length);
                    if (i == 0)
                    {
                        message.Flags = MessageFlags.First | eFlag;
                    }
                    else if ((i + TraceRecord.MAX_TRACE_LENGTH) < strEventText3.Length)
                    {
                        message.Flags = MessageFlags.Middle | eFlag;
                    }
                    else
                    {
                        message.Flags = MessageFlags.Last | eFlag;
                    }
                    this.WriteRawToEventLog(eType, message);
                }
            }

        }

        public void WriteProcessEvent(uint id, TraceCategory type, string categoryText, string eventText1, string eventText2)
        {
            this.PackAndWriteToETW(MessageFlags.None, id, type, _procName, categoryText, eventText1, eventText2);
        }

        public void WriteTraceEvent(uint id, TraceCategory type, string sourceText, string categoryText, string eventText1, string eventText2)
        {
            this.PackAndWriteToETW(MessageFlags.None, id, type, sourceText, categoryText, eventText1, eventText2);
        }


        /// <summary>
        /// Issues a flush and wait if a non-zero timeout value is passed, otherwise a flush event is just issued.
        /// Control is returned to the caller's thread only when the event has flushed or the specified timeout value expires
        /// </summary>
        /// <param name="iTimeout">Time in milliseconds, after which control is returned to the caller thread regardless of send or timeout status.</param>
        /// <returns>Returns FALSE if for some reason the event does not get flushed beyond the configured timeout value</returns>
        public bool WaitForFlush(int iTimeout)
        {
            // A zero value means a wait is not needed.
            if (iTimeout == 0)
            {
                SetFlushEvent();
                return true;
            }

            bool bCreatedNew = false;

            // Lets service accounts signal the named global flush event that WaitForFlush waits
            // on.
            EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.ServiceSid, null), EventWaitHandleRights.Modify, AccessControlType.Allow);
            EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();
            eventSecurity.SetAccessRule(rule);

            using (EventWaitHandle hFlush = new EventWaitHandle(false, EventResetMode.ManualReset, _ETW_FLUSH_EVENTNAME, out bCreatedNew, eventSecurity))
            {
                SetFlushEvent();
                // The event is manual-reset and created non-signalled, so the wait ends only when
                // another party sets it or the timeout expires.
                return (hFlush.WaitOne(iTimeout));
            }
        }

        public bool WaitForDefaultFlush()
        {
            return (this.WaitForFlush(5000));
        }
        /// <summary>
        /// Packs the first four characters big-endian into a uint; "vspc" becomes 0x76737063. Fewer
        /// than four characters throws IndexOutOfRangeException, and characters above 0xFF overlap
        /// the neighbouring bytes.
        /// </summary>
        public static uint ToFourCc(string name)
        {
            return ((((uint)(name[0])) << 24) | (((uint)(name[1])) << 16) | (((uint)(name[2])) << 8) | (uint)(name[3]));
        }

        [Flags]
        private enum MessageFlags
        {
            /// <summary>
            /// Middle is 0x3, which is First | Last, so testing single bits cannot tell Middle
            /// apart from both ends.
            /// </summary>
            None    = 0x0,
            First   = 0x1,
            Last    = 0x2,
            Middle  = 0x3,
            Flush   = 0x8
        }


        /// <summary>
        /// Trace record marshalled to the trace service.  The members must stay in this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        private struct TraceRecord
        {
            /// <summary>
            /// The Message field has room for 801 characters, 800 of text plus a terminator, so
            /// chunks must never exceed this value.
            /// </summary>
            public const int MAX_TRACE_LENGTH = 800;

            [MarshalAs(UnmanagedType.U2)]
            public ushort Size;
            public uint Version;
            public uint EventId;
            public MessageFlags Flags;
            public long Timestamp;
            /// <summary>
            /// ByValTStr fields are fixed at 32 characters, and longer source, category or title
            /// text is cut off when marshalled.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Source;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Category;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Title;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TraceRecord.MAX_TRACE_LENGTH + 1)]
            public string Message;
        };

        /// <summary>
        /// Holds the unmanaged copy of the trace record together with its size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeRecordBuffer : IDisposable
        {
            /// <summary>
            /// The field order forms the native data descriptor layout: pointer, size, then
            /// reserved.
            /// </summary>
            private IntPtr pointer;
            private uint size;
            private uint reserved;

            public NativeRecordBuffer(TraceRecord trace)
            {
                pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TraceRecord)));

                // The false argument means nothing previously held in the fresh buffer is freed
                // before the record is copied in.
                Marshal.StructureToPtr(trace, pointer, false);

                size = (uint)Marshal.SizeOf(typeof(TraceRecord));
                reserved = 0;
            }

            void IDisposable.Dispose()
            {
                Marshal.FreeHGlobal(pointer);
            }
        }


        /// <summary>
        /// Holds the unmanaged pointer to the record buffer that is passed to WriteEvent.
        /// </summary>
        private struct NativeDataDescriptor : IDisposable
        {
            public IntPtr pointer;

            /// <summary>
            /// The descriptor is copied into its own unmanaged block because WriteEvent takes a
            /// pointer to it; both blocks are freed by their using scopes in WriteRawToEventLog.
            /// </summary>
            public NativeDataDescriptor(NativeRecordBuffer pArg)
            {
                pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeRecordBuffer)));
                Marshal.StructureToPtr(pArg, pointer, false);
            }

            void IDisposable.Dispose()
            {
                Marshal.FreeHGlobal(pointer);
            }
        }

    };
}
