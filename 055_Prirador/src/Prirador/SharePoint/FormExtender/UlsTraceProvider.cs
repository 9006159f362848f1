/*
 * Writes trace records straight to the farm's trace session through an Event Tracing for Windows
 * provider. TraceMessage fills a fixed-layout TraceEntry and splits messages longer than 800
 * characters into Start, Middle and End pieces. Each piece is copied into unmanaged memory and
 * passed to WriteEvent as one data block. Flush sends a special flush record and can wait on a
 * named global event for a signal, up to a timeout.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.FormExtender
{
    internal class UlsTraceProvider : EventProvider
    {
        /// <summary>
        /// FlushTraceId marks the flush record and is the largest uint value.
        /// </summary>
        const uint TraceVersion = 2, FlushTraceId = 0xFFFFFFFF;
        const TraceSeverity DefaultSeverity = 0;
        const string FlushEventName = "Global\\Tracing_Service_Flush_Event";
        /// <summary>
        /// Computed once when the type is first used. The five-argument TraceMessage overload fills
        /// ExeName with it.
        /// </summary>
        static string ProcessName = Process.GetCurrentProcess().ProcessName;

        /// <summary>
        /// Reads SPFarm.Local when constructed, so the provider can only be created where the local
        /// farm is reachable.
        /// </summary>
        public UlsTraceProvider() : base(Microsoft.SharePoint.Administration.SPFarm.Local.TraceSessionGuid) { }

        private void WriteEntry(TraceSeverity level, TraceEntry entry)
        {
            // Only the level field of the descriptor is set, from the severity byte. Id, version,
            // channel, opcode, task and keyword are all zero.
            EventDescriptor descriptor = new EventDescriptor(0, 0, 0, (byte)level, 0, 0, 0);
            // Disposal runs in reverse: the pointer block is freed first, then the entry buffer.
            // Both must stay alive until WriteEvent returns, because the descriptor points into
            // the entry buffer.
            using (TraceData data = new TraceData(entry))
            {
                using (TraceDataPointer dataPointer = new TraceDataPointer(data))
                {
                    // One data block is written. On failure the Win32 error is printed to the
                    // console and no exception is raised.
                    bool result = WriteEvent(ref descriptor, 1, dataPointer.Pointer);

                    if (result == false)
                        Console.WriteLine("Failed to call WriteEvent for real payload {0}", Marshal.GetLastWin32Error());
                }
            }
        }

        private void WriteTrace(TraceFlags flags, uint id, TraceSeverity level, string exeName, string product, string category, string message)
        {
            TraceEntry entry = new TraceEntry();
            // Size is the marshalled size of the whole struct, including the fixed-length string
            // buffers.
            entry.Size = (ushort)Marshal.SizeOf(typeof(TraceEntry));
            entry.Version = TraceVersion;
            entry.Id = id;
            entry.Timestamp = DateTime.Now.ToFileTime();
            entry.ExeName = exeName;
            entry.Product = product;
            entry.Category = category;
            // A null message or one of 800 characters or fewer is sent as a single record, keeping
            // the caller's flags without a Start, Middle or End marker.
            if (message == null || message.Length <= 800)
            {
                entry.Message = message;
                entry.Flags = flags;
                WriteEntry(level, entry);
                return;
            }

            int offset;
            // For example, a 2000-character message gives three pieces. Offset 0 is Start with 800
            // characters. Offset 800 is Middle because 1600 < 2000. Offset 1600 is End with the
            // remaining 400. A 1600-character message gives only Start and End.
            for (offset = 0; offset < message.Length; offset += 800)
            {
                int length = Math.Min(800, message.Length - offset);
                entry.Message = message.Substring(offset, length);
                if (offset == 0)
                    entry.Flags = TraceFlags.Start | flags;
                else if (offset + 800 < message.Length)
                    entry.Flags = TraceFlags.Middle | flags;
                else
                    entry.Flags = TraceFlags.End | flags;

                WriteEntry(level, entry);
            }
        }

        public void TraceMessage(uint id, TraceSeverity level, string product, string category, string message)
        {
            WriteTrace(TraceFlags.None, id, level, ProcessName, product, category, message);
        }
        public void TraceMessage(uint id, TraceSeverity level, string exeName, string product, string category, string message)
        {
            WriteTrace(TraceFlags.None, id, level, exeName, product, category, message);
        }

        private void SendFlush()
        {
            // The flush record carries empty names, severity 0 and a single space as its message.
            WriteTrace(TraceFlags.Flush, FlushTraceId, DefaultSeverity, "", "", "", " ");
        }
        public bool Flush(int timeout)
        {
            // A zero timeout sends the flush and returns true without waiting for any
            // confirmation.
            if (timeout == 0)
            {
                SendFlush();
                return true;
            }

            System.Security.AccessControl.EventWaitHandleSecurity evtsec = new System.Security.AccessControl.EventWaitHandleSecurity();
            // The named event is created with an access rule that lets the service SID modify it,
            // so a service account can signal it.
            evtsec.SetAccessRule(
                new System.Security.AccessControl.EventWaitHandleAccessRule((IdentityReference)new SecurityIdentifier(WellKnownSidType.ServiceSid, (SecurityIdentifier)null),
                    EventWaitHandleRights.Modify, AccessControlType.Allow));
            bool created;
            using (EventWaitHandle evt = new EventWaitHandle(false, EventResetMode.ManualReset, FlushEventName, out created, evtsec))
            {

                SendFlush();
                // Returns true if the named event is signalled within the timeout in milliseconds,
                // and false if it times out. The event is manual-reset and starts unsignalled when
                // this call creates it.
                return evt.WaitOne(timeout);
            }

        }
        public bool Flush()
        {
            // Waits up to 5000 milliseconds.
            return Flush(5000);
        }

        [Flags]
        enum TraceFlags
        {
            None = 0x0,
            Start = 0x0001,
            End = 0x0002,
            Middle = 0x0003,
            Flush = 0x0008,
        }

        public enum TraceSeverity : byte
        {
            CriticalEvent = 0x01,
            WarningEvent = 0x04,
            InformationEvent = 0x07,
            ExceptionEvent = 0x08,
            Unexpected = 0x0a,
            Monitorable = 0x0f,
            Warning = 0x12,
            High = 0x14,
            Medium = 0x32,
            Verbose = 0x64,
            VerboseEx = 0xc8,
        }

        /// <summary>
        /// Packs the first four characters into a uint, first character in the high byte. For
        /// example, "abcd" gives 0x61626364. Strings shorter than four characters throw
        /// IndexOutOfRangeException.
        /// </summary>
        public static uint MakeTag(string tag)
        {
            return ((uint)tag[0] << 24) | ((uint)tag[1] << 16) | ((uint)tag[2] << 8) | (uint)tag[3];
        }

        /// <summary>
        /// Sequential layout with 4-byte packing and Unicode strings. The field order and sizes
        /// make up the binary record that is copied into unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
        private struct TraceEntry
        {
            public ushort Size;
            public uint Version;
            public uint Id;
            public TraceFlags Flags;
            public long Timestamp;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ExeName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Product;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Category;
            /// <summary>
            /// 801 characters leave room for an 800-character piece plus the terminator that
            /// ByValTStr writes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 801)]
            public string Message;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TraceData : IDisposable
        {
            /// <summary>
            /// Owns an unmanaged copy of the entry, allocated in the constructor and released by
            /// Dispose.
            /// </summary>
            private IntPtr DataPointer;
            private uint DataSize;
            private uint Reserved;
            public TraceData(TraceEntry entry)
            {
                DataPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TraceEntry)));

                Marshal.StructureToPtr(entry, DataPointer, false);

                DataSize = (uint)Marshal.SizeOf(typeof(TraceEntry));
                Reserved = 0;
            }

            void IDisposable.Dispose()
            {
                Marshal.FreeHGlobal(DataPointer);
            }
        }
        /// <summary>
        /// Copies the TraceData block itself into unmanaged memory, so WriteEvent can be given a
        /// pointer to it.
        /// </summary>
        private struct TraceDataPointer : IDisposable
        {
            public IntPtr Pointer;
            public TraceDataPointer(TraceData data)
            {
                Pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TraceData)));

                Marshal.StructureToPtr(data, Pointer, false);
            }

            void IDisposable.Dispose()
            {
                Marshal.FreeHGlobal(Pointer);
            }
        }
    }
}
