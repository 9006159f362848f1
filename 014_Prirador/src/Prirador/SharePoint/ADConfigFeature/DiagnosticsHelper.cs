/*
 * Writes diagnostic messages either through the SharePoint diagnostics service or as raw ETW
 * events on the farm's trace session. TraceHelper chooses the route. TraceEventProvider packs each
 * message into a fixed-layout record, splits long text into flagged chunks and hands each chunk to
 * EventProvider.WriteEvent through unmanaged buffers that are freed straight after the call. A
 * flush record, with an optional wait on a machine-wide named event, lets a caller wait until the
 * trace service has processed what was written.
 */
using System;
using Microsoft.SharePoint.Administration;
using System.Diagnostics.Eventing;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Threading;
using System.Security.Principal;

namespace Prirador.SharePoint.ADConfigFeature
{
    static class TraceHelper
    {
        /// <summary>
        /// Always goes to ETW at Diagnostic level, with the packed category code in the record's
        /// ProcessId slot and "Web Parts" as the area.
        /// </summary>
        internal static void TraceWebPart(string title, string message)
        {
            using (TraceEventProvider l_oEventProvider = new TraceEventProvider())
            {
                l_oEventProvider.WriteTrace(TraceEventProvider.HashCategory("vdum"),
                    TraceEventProvider.TraceLevel.Diagnostic,
                    "Prirador.SharePoint.ADConfigFeature.dll",
                    title,
                    "Web Parts",
                    message
                    );
            }
        }

        internal static void TraceMessage(String message)
        {
            // The farm diagnostics service is preferred, using a fixed category at Monitorable
            // severity. Without it, the message goes to ETW under a fixed title.
            if (SPDiagnosticsService.Local != null)
            {
                SPDiagnosticsService.Local.WriteTrace(  1,
                    new SPDiagnosticsCategory("vdum", TraceSeverity.Monitorable, EventSeverity.Information),
                    TraceSeverity.Monitorable,
                    message );
            }
            else
            {
                WriteEtw(); // in a method of its own: Mono cannot load TraceEventProvider, so no method that names it runs there
                void WriteEtw() {
                using (TraceEventProvider l_oEventProvider = new TraceEventProvider())
                {
                    l_oEventProvider.WriteTrace(TraceEventProvider.HashCategory("vdum"),
                        TraceEventProvider.TraceLevel.Diagnostic,
                        "Prirador.SharePoint.ADConfigFeature.dll",
                        "Prirador AD User Manage",
                        "Web Parts",
                        message
                        );
                }
                }
            }
        }
    }

    /// <summary>
    /// Each instance registers against SPFarm.Local.TraceSessionGuid, so constructing one requires
    /// SPFarm.Local to be available. Callers create and dispose a provider per message.
    /// </summary>
    class TraceEventProvider : EventProvider
    {
        /// <summary>
        /// MessageStart and MessageEnd are separate bits, and MessageMiddle is both bits together.
        /// Flush is a separate bit that combines with any of them.
        /// </summary>
        [Flags]
        private enum RecordFlags : int
        {
            None = 0,
            MessageStart = 1,
            MessageEnd = 2,
            MessageMiddle = 3,
            Flush = 8,
        }

        /// <summary>
        /// The byte value goes into the event descriptor's Level field unchanged.
        /// </summary>
        public enum TraceLevel : byte
        {
            Critical = 1,
            Error = 4,
            Warning = 7,
            Notice = 8,
            Information = 10,
            Diagnostic = 15,
            Verbose = 18,
            Debug = 20,
            Detail = 50,
            Extended = 100,
            Maximum = 200,
        }

        // Longest message part written in a single record.
        private const int MaxEntrySize = 800;

        /// <summary>
        /// This value is stamped into every record's Version field.
        /// </summary>
        private const uint RecordVersion = 2;

        /// <summary>
        /// The flush record carries this value in its ProcessId slot and FlushLevel as its level,
        /// which sets it apart from normal messages.
        /// </summary>
        private const uint FlushRecordId = 0xFFFFFFFF;

        private const TraceLevel FlushLevel = 0;

        private const string InterprocessEvent_Name = @"Global\Tracing_Service_Flush_Event";

        /// <summary>
        /// This is read once per AppDomain when the type is first used. WriteProcessTrace puts it
        /// where the assembly name normally goes.
        /// </summary>
        private static string m_processName = Process.GetCurrentProcess().ProcessName;

        public TraceEventProvider()
            : base(SPFarm.Local.TraceSessionGuid)
        {
        }

        // Descriptor of the record buffer handed over to ETW.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeEventData : IDisposable
        {
            /// <summary>
            /// Mirrors an ETW data descriptor: a pointer to the record bytes, their length and a
            /// reserved zero.
            /// </summary>
            private IntPtr buffer;
            private uint size;
            private uint reserved;

            public NativeEventData(EventRecord record)
            {
                // The record is marshalled into a fresh unmanaged block. ByValTStr strings are
                // copied inline, so freeing this one block releases everything.
                this.buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EventRecord)));
                Marshal.StructureToPtr(record, this.buffer, false);
                this.size = (uint)Marshal.SizeOf(typeof(EventRecord));
                this.reserved = 0;
            }

            void IDisposable.Dispose()
            {
                Marshal.FreeHGlobal(this.buffer);
            }
        };

        // Unmanaged copy of the event data descriptor.
        private struct NativePayloadHandle : IDisposable
        {
            public IntPtr pointer;

            /// <summary>
            /// WriteEvent expects a pointer to an array of descriptors, so this single descriptor
            /// is copied to unmanaged memory as a one-element array.
            /// </summary>
            public NativePayloadHandle(NativeEventData eventData)
            {
                this.pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeEventData)));
                Marshal.StructureToPtr(eventData, this.pointer, false);
            }

            void IDisposable.Dispose()
            {
                Marshal.FreeHGlobal(this.pointer);
            }

        };

        // Layout of a single trace record.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        private struct EventRecord
        {
            /// <summary>
            /// Size is taken from the marshalled layout, not from the managed object.
            /// </summary>
            public UInt16 Size;

            public UInt32 Version;

            public UInt32 ProcessId;
            public RecordFlags Flags;
            public Int64 Timestamp; 

            /// <summary>
            /// Fixed 32-character buffers mean longer assembly names, titles and areas are cut to
            /// fit.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public String AssemblyName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public String Title;
            
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public String Area;

            /// <summary>
            /// With 801 characters, a chunk of MaxEntrySize (800) still fits together with its
            /// terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 801)]
            public String Message;
        };

        /// <summary>
        /// Only the level varies per record. The id, version, channel, opcode, task and keywords
        /// are all zero.
        /// </summary>
        private void WriteRecord(TraceLevel level, EventRecord record)
        {
            EventDescriptor eventDescriptor = new EventDescriptor(
                0,                      // EventId (16-bit)
                0,                      // Version (8-bit)
                0,                      // Channel (8-bit)
                (byte)level,            // Level (8-bit)
                0,                      // Opcode (8-bit)
                0,                      // Task (16-bit)
                0                       // Keyword (64-bit)
                );

            // Disposal order frees the descriptor copy first and then the record buffer, both only
            // after WriteEvent has returned.
            using (NativeEventData eventData = new NativeEventData(record))
            {
                using (NativePayloadHandle payload = new NativePayloadHandle(eventData))
                {
                    // A failed write is reported to the console with the last Win32 error and does
                    // not throw.
                    if (!WriteEvent(ref eventDescriptor, 1, payload.pointer))
                    {
                        Console.WriteLine("Failed to call WriteEvent for real payload {0}",
                            Marshal.GetLastWin32Error());
                    }
                }
            }
        }

        // Writes the message, splitting a long one into several flagged records.
        private void InnerWriteTraceEvent(RecordFlags flags, UInt32 logID, TraceLevel level, String assemblyName, String title, String area, String message)
        {
            EventRecord structured = new EventRecord();

            structured.Size = (UInt16)Marshal.SizeOf(typeof(EventRecord));
            structured.Version = RecordVersion;
            // The first argument of WriteTrace/WriteProcessTrace ends up here, whatever its name.
            structured.ProcessId = logID;
            structured.Timestamp = System.DateTime.Now.ToFileTime();
            structured.AssemblyName = assemblyName;
            structured.Title = title;
            structured.Area = area;

            // A null or short message goes out as one record carrying only the caller's flags,
            // with no start or end bits.
            if (message == null || message.Length <= MaxEntrySize)
            {
                structured.Message = message;
                structured.Flags = flags;
                WriteRecord(level, structured);
                return;
            }

            // A 2000-character message produces chunks at i=0 (800 chars, MessageStart), i=800
            // (800 chars, MessageMiddle because 1600 < 2000) and i=1600 (400 chars, MessageEnd).
            // With exactly 1600 characters, the second chunk is already MessageEnd, since 800+800
            // is not less than 1600.
            for (int i = 0; i < message.Length; i += MaxEntrySize)
            {
                int bytesToCopy = Math.Min(MaxEntrySize, message.Length - i);
                structured.Message = message.Substring(i, bytesToCopy);
                if (i == 0)
                {
                    structured.Flags = RecordFlags.MessageStart | flags;
                }
                else if (i + MaxEntrySize < message.Length)
                {
                    structured.Flags = RecordFlags.MessageMiddle | flags;
                }
                else
                {
                    structured.Flags = RecordFlags.MessageEnd | flags;
                }

                WriteRecord(level, structured);
            }
        }

        public void WriteProcessTrace(UInt32 logLevel, TraceLevel level, String title, String area, String message)
        {
            this.InnerWriteTraceEvent(RecordFlags.None, logLevel, level, m_processName, title, area, message);
        }

        public void WriteTrace(UInt32 logLevel, TraceLevel level, String assemblyName, String title, String area, String message)
        {
            this.InnerWriteTraceEvent(RecordFlags.None, logLevel, level, assemblyName, title, area, message);
        }

        private void InnerWriteOverflowEvent()
        {
            // A single-space message keeps the flush as one record carrying the Flush bit.
            InnerWriteTraceEvent(RecordFlags.Flush, FlushRecordId, FlushLevel, "", "", "", " ");
        }

        /// <summary>
        /// Requests a flush and, unless the timeout is zero, waits for it to be signalled.
        /// </summary>
        public bool WaitForFlush(int timeout)
        {
            // A zero timeout writes the flush record and reports success without waiting.
            if (timeout == 0)
            {
                InnerWriteOverflowEvent();
                return true;
            }
            else
            {
                bool created;
                // The event is opened or created before the flush record is written. Because it is
                // manual-reset, a signal arriving before WaitOne still counts. The security
                // argument applies only when this call creates the event.
                using (EventWaitHandle interprocessEvent = new EventWaitHandle(
                    false,
                    EventResetMode.ManualReset,
                    TraceEventProvider.InterprocessEvent_Name,
                    out created,
                    GetEventWaitHandleSecurity()
                    ))
                {
                    InnerWriteOverflowEvent();

                    // Returns false if the event is not signalled within the timeout, given in
                    // milliseconds.
                    return interprocessEvent.WaitOne(timeout);
                }
            }
        }

        /// <summary>
        /// Returns the access rules of the interprocess flush event.
        /// </summary>
        /// <returns>Event Wait handle security</returns>
        private static EventWaitHandleSecurity GetEventWaitHandleSecurity()
        {
            // Grants the service SID Modify rights, so services can signal the event.
            var result = new EventWaitHandleSecurity();

            result.SetAccessRule(
                new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.ServiceSid, null),
                EventWaitHandleRights.Modify,
                AccessControlType.Allow));

            return result;
        }

        public bool WaitForDefaultFlush()
        {
            // Waits up to 5000 ms.
            return WaitForFlush(5000);
        }

        /// <summary>
        /// Packs the first four characters into one value, first character in the top byte, so
        /// "ABCD" gives 0x41424344. A shorter string throws IndexOutOfRangeException.
        /// </summary>
        public static UInt32 HashCategory(string code)
        {
            return ((UInt32)(code[0] << 24))
                    | ((UInt32)(code[1] << 16))
                    | ((UInt32)(code[2] << 8))
                    | ((UInt32)(code[3]));
        }
    }
}
