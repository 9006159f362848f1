/*
 * Writes diagnostic messages to the SharePoint ULS trace log through SPDiagnosticsService and
 * swallows any failure, so logging never breaks a caller. TracingEventProvider writes at a lower
 * level. It builds a fixed-layout EventRecord, copies it into unmanaged memory behind an
 * EventDataBlock and a second pointer buffer, and hands that to EventProvider.WriteEvent on the
 * farm's trace session. Payloads over 800 characters are split into flagged chunks. A flush record
 * can be written and optionally awaited on a named system event.
 */
using System;
using System.Diagnostics.Eventing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace Prirador.SocialAggregator
{
    internal static class UlsLogger
    {
        internal static void WriteEntry(string message)
        {
            try
            {
                uint appId = 0; // was TracingEventProvider.PackFourCc("vssa"): Mono cannot load TracingEventProvider (no EventProvider), so naming it fails the method
                // The message is passed as the single argument of the "{0}" format, so braces
                // inside it are not read as format items.
                SPDiagnosticsService.Local.WriteTrace(
                    appId, 
                    new SPDiagnosticsCategory("SocAgg", TraceSeverity.Monitorable, EventSeverity.Error), 
                    TraceSeverity.Monitorable, 
                    "Writing to the ULS log:  {0}", 
                    new object[] { message });
            }
            catch
            {
                // swallow - tracing should never be fatal
            }
        }
    }

    internal class TracingEventProvider : System.Diagnostics.Eventing.EventProvider
    {
        private const UInt32 ErrorFileNotFound = 0x2U;
        private const UInt32 ERROR_ARITHMETIC_OVERFLOW = 0xFFFFFFFFU;
        private const EventLevel DefaultLevel = 0;
        private const string FlushEventName = "Global\\Tracing_Service_Flush_Event";

        private static string processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

        /// <summary>
        /// The provider id is the local farm's trace session GUID, so constructing this requires
        /// SPFarm.Local to be available.
        /// </summary>
        public TracingEventProvider()
            : base(SPFarm.Local.TraceSessionGuid)
        {
        }

        private void WriteRecord(EventLevel level, EventRecord record)
        {
            EventDescriptor descriptor = new EventDescriptor(0, 0, 0, (byte)level, 0, 0, 0L);
            // The nesting order matters here. The record buffer owned by the block must stay
            // allocated until WriteEvent returns, so the outer using frees it only after the
            // pointer buffer is released. A failed write is reported on the console and never
            // thrown.
            using (EventDataBlock block = new EventDataBlock(record))
            {
                using (NativeEventPayload payload = new NativeEventPayload(block))
                {
                    bool written = WriteEvent(ref descriptor, 1, payload.dataHandle);
                    if (!written)
                    {
                        Console.WriteLine("Failed to call WriteEvent for real payload {0}", Marshal.GetLastWin32Error());
                    }
                }
            }
        }

        private void WriteImpl(EventFlags flags, uint eventId, EventLevel level, string process, string message, string detail, string payload)
        {
            EventRecord record = default(EventRecord);
            record.Size = (ushort)Marshal.SizeOf(typeof(EventRecord));
            record.Version = 2;
            record.EventId = eventId;
            record.Timestamp = DateTime.Now.ToFileTime();
            record.ProcessName = process;
            record.Message = message;
            record.Detail = detail;

            // A null payload, or one of up to 800 characters, goes out as one record with the
            // caller's flags. The limit fits the 801-character Payload field, which keeps one slot
            // for the terminator.
            if (payload == null || payload.Length <= 800)
            {
                record.Payload = payload;
                record.Flags = flags;
                WriteRecord(level, record);
                return;
            }

            // Example with 2000 characters: offset 0 sends 800 as FirstChunk, offset 800 sends 800
            // as MiddleChunk because 1600 < 2000, and offset 1600 sends the remaining 400 as
            // LastChunk. A payload of exactly 1600 characters gives only First and Last chunks.
            for (int offset = 0; offset < payload.Length; offset += 800)
            {
                int length = Math.Min(800, payload.Length - offset);
                record.Payload = payload.Substring(offset, length);
                if (offset == 0)
                    record.Flags = EventFlags.FirstChunk | flags;
                else if (offset + 800 < payload.Length)
                    record.Flags = EventFlags.MiddleChunk | flags;
                else
                    record.Flags = EventFlags.LastChunk | flags;
                WriteRecord(level, record);
            }
        }

        public void WriteTraceEntry(uint eventId, EventLevel level, string message, string detail, string payload)
        {
            WriteImpl(EventFlags.None, eventId, level, processName, message, detail, payload);
        }

        public void WriteTraceEntryDetailed(uint eventId, EventLevel level, string process, string message, string detail, string payload)
        {
            WriteImpl(EventFlags.None, eventId, level, process, message, detail, payload);
        }

        private void Flush()
        {
            WriteImpl(EventFlags.Flush, uint.MaxValue, DefaultLevel, "", "", "", " ");
        }

        public bool FlushAndWait(int timeout)
        {
            // A zero timeout only emits the flush record and reports success without waiting.
            if (timeout == 0)
            {
                Flush();
                return true;
            }

            bool createdNew;
            // The named manual-reset event is created or opened with modify rights for service
            // SIDs, so another service process can signal it. The result is true only if the event
            // is signaled within timeout milliseconds.
            EventWaitHandleSecurity security = new EventWaitHandleSecurity();
            security.SetAccessRule(new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.ServiceSid, null),
                EventWaitHandleRights.Modify,
                AccessControlType.Allow));
            using (EventWaitHandle flushEvent = new EventWaitHandle(false, EventResetMode.ManualReset, FlushEventName, out createdNew, security))
            {
                Flush();
                return flushEvent.WaitOne(timeout);
            }
        }

        public bool FlushAndWaitDefault()
        {
            return FlushAndWait(5000);
        }

        /// <summary>
        /// Packs the first four characters of a name into a 32-bit identifier.
        /// </summary>
        /// <param name="serviceName">A name of at least four characters.</param>
        /// <returns>The packed identifier.</returns>
        public static UInt32 PackFourCc(string serviceName)
        {
            // Each of the first four UTF-16 characters fills one byte, from high to low. A shorter
            // string throws IndexOutOfRangeException, and character values above 255 spill into
            // neighbouring bytes.
            return (UInt32)serviceName[0] << 24 | (UInt32)serviceName[1] << 16 | (UInt32)serviceName[2] << 8 | (UInt32)serviceName[3];
        }

        /// <summary>
        /// Holds a pointer to the marshaled EventRecord, its byte size and a reserved zero. It owns
        /// that unmanaged buffer and frees it on Dispose.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct EventDataBlock : IDisposable
        {
            private IntPtr dataPointer;
            private uint size;
            private uint reserved;

            public EventDataBlock(EventRecord record)
            {
                dataPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EventRecord)));
                Marshal.StructureToPtr(record, dataPointer, false);
                size = (uint)Marshal.SizeOf(typeof(EventRecord));
                reserved = 0u;
            }

            void IDisposable.Dispose()
            {
                Marshal.FreeHGlobal(dataPointer);
            }
        }

        private struct NativeEventPayload : IDisposable
        {
            public IntPtr dataHandle;

            public NativeEventPayload(EventDataBlock block)
            {
                // Copies the block by value into a second unmanaged buffer whose address becomes
                // the user-data pointer given to WriteEvent. Freeing this buffer does not free the
                // record buffer, which stays with the block.
                dataHandle = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EventDataBlock)));
                Marshal.StructureToPtr(block, dataHandle, false);
            }

            void IDisposable.Dispose()
            {
                Marshal.FreeHGlobal(dataHandle);
            }
        }

        /// <summary>
        /// MiddleChunk equals FirstChunk | LastChunk, and Flush has its own bit, so it combines
        /// with any chunk value.
        /// </summary>
        [Flags]
        private enum EventFlags : int
        {
            None = 0,
            FirstChunk = 1,
            LastChunk = 2,
            MiddleChunk = 3,
            Flush = 8,
        }

        public enum EventLevel : byte
        {
            Informational = 1,
            Notice = 4,
            Warning = 7,
            Error = 8,
            Debug = 10,
            Trace = 15,
            Diagnostic = 18,
            Operational = 20,
            Detailed = 50,
            Extended = 100,
            Maximum = 200,
        }

        /// <summary>
        /// Pack = 4 and the fixed ByValTStr sizes give the record a constant marshaled size, which
        /// WriteImpl stores in Size. Strings longer than their slots are cut to fit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
        private struct EventRecord
        {
            public ushort Size;
            public uint Version;
            public uint EventId;
            public EventFlags Flags;
            public long Timestamp;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ProcessName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Message;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Detail;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 801)]
            public string Payload;
        }
    }
}
