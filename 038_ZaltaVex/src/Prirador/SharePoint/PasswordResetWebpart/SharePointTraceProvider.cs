/*
 * Writes messages into the SharePoint farm trace session through an ETW EventProvider registered
 * with SPFarm.Local.TraceSessionGuid. WriteMessage and WriteMessageDetailed build a fixed-layout
 * TraceRecord and split messages over 800 characters into flagged chunks. Each record is
 * marshalled into unmanaged memory, wrapped in a pointer/size descriptor, and passed to
 * WriteEvent. FlushAndWait sends a record with the Flush flag and can wait on a global named event
 * for the trace service to signal.
 */
namespace Prirador.SharePoint.PasswordResetWebpart
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Collections.ObjectModel;
    using global::System.Diagnostics;
    using global::System.Diagnostics.Eventing;
    using global::System.Linq;
    using global::System.Runtime.InteropServices;
    using global::System.Security.AccessControl;
    using global::System.Security.Principal;
    using global::System.Text;
    using global::System.Threading;
    using Microsoft.SharePoint.Administration;

    internal class SharePointTraceProvider : EventProvider
    {
        /// <summary>
        /// Sequential pointer, size and reserved fields form the data-descriptor shape that
        /// WriteEvent's data pointer is read as; the constructor copies the record into HGlobal
        /// memory that Dispose frees.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeRecordBuffer : IDisposable
        {
            private IntPtr m_ptr;
            private uint m_size;
            private uint m_reserved;

            /// <summary>
            /// The size recorded is the marshalled size of TraceRecord, not the managed one, so it
            /// matches the bytes written by StructureToPtr.
            /// </summary>
            public NativeRecordBuffer(TraceRecord record)
            {
                this.m_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TraceRecord)));
                Marshal.StructureToPtr(record, this.m_ptr, false);
                this.m_size = (uint)Marshal.SizeOf(typeof(TraceRecord));
                this.m_reserved = 0;
            }
            #region IDisposable Members

            void IDisposable.Dispose()
            {
                Marshal.FreeHGlobal(this.m_ptr);
            }
            #endregion
        }
        /// <summary>
        /// Copies a NativeRecordBuffer into its own HGlobal block so a single IntPtr can be passed
        /// as the descriptor array of one element.
        /// </summary>
        private struct NativeRecordHandle : IDisposable
        {
            public IntPtr Pointer;

            public NativeRecordHandle(NativeRecordBuffer buffer)
            {
                this.Pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeRecordBuffer)));
                Marshal.StructureToPtr(buffer, this.Pointer, false);
            }
            #region IDisposable Members

            void IDisposable.Dispose()
            {
                Marshal.FreeHGlobal(this.Pointer);
            }

            #endregion
        }


        /// <summary>
        /// Chunk position bits for split messages, combined with the caller's flags. Middle has
        /// both the First and Last bits set.
        /// </summary>
        [Flags]
        private enum ChunkFlags
        {
            None = 0,
            First = 1,
            Last = 2,
            Middle = 3,
            Flush = 8,
        }

        private const uint EventTraceFlag = 2;
        private const uint InfoRecordSize = 4294967295;
        private const TraceLevel InfoLevel = 0;

        /// <summary>
        /// Global event source flush event name
        /// </summary>
        private const string TRACE_SERVICE_FLUSH_EVENT_NAME = @"Global\Tracing_Service_Flush_Event";

        /// <summary>
        /// These byte values go straight into the EventDescriptor level field.
        /// </summary>
        public enum TraceLevel : byte
        {
            Critical = 1,
            Error = 4,
            Warning = 7,
            Information = 8,
            Verbose = 10,
            Level15 = 15,
            Level18 = 18,
            Level20 = 20,
            Level50 = 50,
            Level100 = 100,
            Level200 = 200,
        }

        /// <summary>
        /// Pack = 4 and the fixed-size inline strings give the record a fixed native layout.
        /// ProcessName, Category and Subject each get 32 characters inline.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
        private struct TraceRecord
        {
            public ushort Size;
            public uint Version;
            public uint EventId;
            public ChunkFlags Flags;
            public long Timestamp;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ProcessName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Category;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Subject;
            /// <summary>
            /// 801 characters leaves room for an 800-character chunk plus the terminator, matching
            /// the chunk size used when splitting.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 801)]
            public string Message;
        }

        /// <summary>
        /// Captured once at type initialization and reused by every WriteMessage call.
        /// </summary>
        private static string sProcessName = Process.GetCurrentProcess().ProcessName;
        /// <summary>
        /// Registers against the farm's trace session GUID, so constructing one requires access to
        /// the local SharePoint farm.
        /// </summary>
        public SharePointTraceProvider()
            : base(SPFarm.Local.TraceSessionGuid)
        {
        }
        /// <summary>
        /// Allocates the record, then the descriptor pointing at it; the nested using blocks free
        /// both after WriteEvent returns.
        /// </summary>
        private void LogToSPTraceEvent(TraceLevel level, TraceRecord record)
        {
            // Only the level is set in the descriptor; event id and other routing data travel
            // inside the TraceRecord payload.
            EventDescriptor eventDescriptor = new EventDescriptor(0, 0, 0, (byte)level, 0, 0, 0);
            using (NativeRecordBuffer buffer = new NativeRecordBuffer(record))
            {
                using (NativeRecordHandle handle = new NativeRecordHandle(buffer))
                {
                    // A dataCount of 1 tells WriteEvent that handle.Pointer addresses a single
                    // descriptor. Failure is only reported to the console, so callers never see
                    // it.
                    bool success = WriteEvent(ref eventDescriptor, 1, handle.Pointer);
                    if (!success)
                    {
                        Console.WriteLine("Failed to call WriteEvent for real payload {0}", Marshal.GetLastWin32Error());
                    }
                }
            }
        }
        /// <summary>
        /// Fills the shared header fields once, then sends one record or, for long messages, reuses
        /// the same record for every chunk while changing only Message and Flags.
        /// </summary>
        private void LogToSPTraceEvent(ChunkFlags flags, uint eventId, TraceLevel level, string processName, string category, string subject, string message)
        {
            TraceRecord lEventSourceInfo;

            lEventSourceInfo = new TraceRecord();

            lEventSourceInfo.Size = (ushort)Marshal.SizeOf(typeof(SharePointTraceProvider.TraceRecord));
            lEventSourceInfo.Version = 2u;
            lEventSourceInfo.EventId = eventId;
            lEventSourceInfo.Timestamp = DateTime.Now.ToFileTime();
            lEventSourceInfo.ProcessName = processName;
            lEventSourceInfo.Category = category;
            lEventSourceInfo.Subject = subject;
            // A null message or one of up to 800 characters goes out as a single record carrying
            // only the caller's flags, with no chunk bits.
            if (message == null || message.Length <= 800)
            {
                lEventSourceInfo.Message = message;
                lEventSourceInfo.Flags = flags;
                this.LogToSPTraceEvent(level, lEventSourceInfo);
                return;
            }
            // Example: with 2000 characters, offset 0 sends 800 characters marked First, offset
            // 800 sends 800 marked Middle since 1600 < 2000, and offset 1600 sends 400 marked
            // Last. With exactly 1600 characters only First and Last are sent.
            for (int i = 0; i < message.Length; i += 800)
            {
                int num = Math.Min(800, message.Length - i);
                lEventSourceInfo.Message = message.Substring(i, num);
                if (i == 0)
                {
                    lEventSourceInfo.Flags = ChunkFlags.First | flags;
                }
                else if (i + 800 < message.Length)
                {
                    lEventSourceInfo.Flags = (ChunkFlags.Middle | flags);
                }
                else
                {
                    lEventSourceInfo.Flags = (ChunkFlags.Last | flags);
                }
                this.LogToSPTraceEvent(level, lEventSourceInfo);
            }
        }


        public void WriteMessage(uint eventId, SharePointTraceProvider.TraceLevel level, string category, string subject, string message)
        {
            this.LogToSPTraceEvent(ChunkFlags.None, eventId, level, sProcessName, category, subject, message);
        }

        public void WriteMessageDetailed(uint eventId, TraceLevel level, string processName, string category, string subject, string message)
        {
            this.LogToSPTraceEvent(ChunkFlags.None, eventId, level, processName, category, subject, message);
        }
        /// <summary>
        /// Sends a one-space message with the Flush flag, event id uint.MaxValue, empty names, and
        /// level 0, which is not a named TraceLevel member.
        /// </summary>
        private void TriggerFlushEvent()
        {
            LogToSPTraceEvent(ChunkFlags.Flush, 4294967295u, InfoLevel, string.Empty, string.Empty, string.Empty, " ");
        }
        /// <summary>
        /// Flushes the event source.
        /// </summary>
        /// <param name="timeoutMs">The timeout in MS.</param>
        /// <returns>True if function succeeded</returns>
        public bool FlushAndWait(int timeoutMs)
        {
            // A zero timeout only sends the flush record and reports success without touching the
            // named event.
            if (timeoutMs == 0)
            {
                this.TriggerFlushEvent();
                return true;
            }

            bool createdNew;

            // Grants Modify to the service SID so a service process can signal the event if this
            // call is the one that creates it.
            EventWaitHandleSecurity security = new EventWaitHandleSecurity();
            EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.ServiceSid, null),
                EventWaitHandleRights.Modify,
                AccessControlType.Allow);

            security.SetAccessRule(rule);

            // The event is opened or created before the flush record is sent, so a signal raised
            // in response isn't missed between the two steps.
            using (var flushEvent = new EventWaitHandle(
                false,
                EventResetMode.ManualReset,
                TRACE_SERVICE_FLUSH_EVENT_NAME,
                out createdNew,
                security))
            {
                this.TriggerFlushEvent();

                // Returns false if the event is not signalled within timeoutMs.
                return flushEvent.WaitOne(timeoutMs);
            }
        }
        /// <summary>
        /// Flushes the event source.
        /// </summary>
        /// <returns>True if function succeeded</returns>
        public bool FlushAndWaitDefault()
        {
            return FlushAndWait(5000);
        }

        /// <summary>
        /// Packs the first four characters big-endian into one uint; for example "ABCD" gives
        /// 0x41424344. Strings shorter than four characters throw.
        /// </summary>
        public static uint PackFourChars(string value)
        {
            return ((uint)value[0] << 24) | ((uint)value[1] << 16) |
                ((uint)value[2] << 8) | ((uint)value[3] << 0);
        }

    }
}
