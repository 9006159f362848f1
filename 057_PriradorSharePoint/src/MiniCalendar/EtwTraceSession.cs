/*
 * Writes one diagnostic message as a raw Windows event-tracing record when the SharePoint
 * diagnostics service is not available, and hands the message to TraceLogger when it is.
 * StartTraceSession registers a control callback under the farm's trace session GUID. The tracing
 * system then calls ControlCallback, which stores or clears the logger handle that WriteTraceEvent
 * checks before sending anything. The handles are static and shared by all callers, so the calls
 * are expected in the order StartTraceSession, WriteTraceEvent, StopTraceSession, which is how
 * TraceLogger uses them. A record is a fixed header plus a payload of fixed-size Unicode string
 * buffers, and it is trimmed to the message's real length before it is sent.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.SharePoint.Administration;

// Disable warning for missing comments on public members in helper class
#pragma warning disable 1591
namespace Prirador.SharePoint.MiniCalendar
{
    internal static class EtwTraceSession
    {
        /// <summary>
        /// Zero means no consumer has enabled tracing; only ControlCallback changes it.
        /// </summary>
        private static ulong loggerHandle;
        /// <summary>
        /// Filled by RegisterTraceGuids and passed back to UnregisterTraceGuids when the session
        /// stops.
        /// </summary>
        private static ulong registrationHandle;
        /// <summary>
        /// Held in a static field so the delegate handed to native code stays reachable and is not
        /// garbage-collected while the tracing system can still call it.
        /// </summary>
        private static NativeTrace.TraceControlCallback controlCallback;

        public static void WriteTraceEvent(uint id, TraceLevel level, Guid activityId, string provider, string description, string category, string message)
        {
            // When the SharePoint diagnostics service is present, the message goes through
            // TraceLogger instead. TraceLogger only calls back into this class when that service
            // is null, so the two never loop. On this path only the message is kept; the id, level
            // and other strings are dropped.
            if (SPDiagnosticsService.Local != null) { TraceLogger.WriteError(message); return; }
            NativeTrace.TraceEventRecord record = default(NativeTrace.TraceEventRecord);
            // Both sizes start at the full marshaled struct size, which includes the whole
            // 800-char message buffer.
            record.Header.Size = (ushort)Marshal.SizeOf(typeof(NativeTrace.TraceEventRecord));
            record.Header.Flags = 131072u;
            record.Payload.Version = 1u;
            record.Payload.Kind = NativeTrace.TraceKind.Exception;
            record.Payload.Size = (ushort)Marshal.SizeOf(typeof(NativeTrace.TraceEventPayload));
            record.Payload.Id = id;
            // TraceLevel values run from 0 to 100, so the byte cast keeps them intact.
            record.Header.Class.Level = (byte)level;
            record.Payload.Provider = provider;
            record.Payload.Description = description;
            record.Payload.Category = category;
            record.Payload.Message = message;
            record.Payload.ActivityId = activityId;

            // The message buffer holds 800 UTF-16 chars. For a shorter message, the unused chars
            // after the text and its terminator are cut from both sizes. For example, a 10-char
            // message removes (800 - 11) * 2 = 1578 bytes. A message of 800 chars or more keeps
            // the full size.
            if (message.Length < 800)
            {
                ushort unusedBytes = (ushort)((800 - (message.Length + 1)) * 2);
                record.Header.Size -= unusedBytes;
                record.Payload.Size -= unusedBytes;
            }

            // Nothing is written until a consumer has enabled the provider, so calls made without
            // an active session are dropped without an error.
            if (loggerHandle != 0)
            {
                NativeTrace.TraceEvent(loggerHandle, ref record);
            }
        }

        public static unsafe void StartTraceSession()
        {
            // Registration is skipped under the SharePoint diagnostics service, matching the early
            // return in WriteTraceEvent; otherwise SPFarm.Local must be available to supply the
            // trace GUID.
            if (SPDiagnosticsService.Local != null) return;
            SPFarm farm = SPFarm.Local;
            Guid traceGuid = farm.TraceSessionGuid;
            controlCallback = new NativeTrace.TraceControlCallback(ControlCallback);
            NativeTrace.RegisterTraceGuids(controlCallback, null, ref traceGuid, 0u, IntPtr.Zero, null, null, out registrationHandle);
        }

        public static void StopTraceSession()
        {
            // Does nothing under the SharePoint diagnostics service, because StartTraceSession
            // made no registration in that case.
            if (SPDiagnosticsService.Local != null) return;
            NativeTrace.UnregisterTraceGuids(registrationHandle);
        }

        /// <summary>
        /// Packs the first four chars into one uint, with the first char in the highest byte. For
        /// example, "vmcc" gives 0x76 &lt;&lt; 24 | 0x6D &lt;&lt; 16 | 0x63 &lt;&lt; 8 | 0x63 =
        /// 0x766D6363. A tag shorter than four chars throws IndexOutOfRangeException, and a char
        /// above 0xFF spills into the neighbouring byte.
        /// </summary>
        public static uint EncodeFourCC(string tag)
        {
            return (uint)tag[0] << 24 | (uint)tag[1] << 16 | (uint)tag[2] << 8 | tag[3];
        }

        /// <summary>
        /// Called by the tracing system. Enable reads the logger handle from the buffer it
        /// supplies, Disable resets the handle to zero, and any other code returns 87
        /// (ErrorInvalidParameter). The reported buffer size is set to zero in every case.
        /// </summary>
        private static unsafe uint ControlCallback(NativeTrace.TraceControlCode requestCode, IntPtr requestContext, uint* bufferSize, IntPtr buffer)
        {
            uint result;
            switch (requestCode)
            {
                case NativeTrace.TraceControlCode.Enable:
                    loggerHandle = NativeTrace.GetTraceLoggerHandle(buffer);
                    result = 0u;
                    break;
                case NativeTrace.TraceControlCode.Disable:
                    loggerHandle = 0;
                    result = 0u;
                    break;
                default:
                    result = NativeTrace.ErrorInvalidParameter;
                    break;
            }
            *bufferSize = 0u;
            return result;
        }

        /// <summary>
        /// Declarations for the advapi32 event-tracing functions and the structs they marshal.
        /// Field order must match the native layout, and structs without an attribute are laid out
        /// sequentially.
        /// </summary>
        private static class NativeTrace
        {
            internal const int TraceEnabled = 1;
            internal const int TraceDisabled = 0;
            internal const int ErrorInvalidParameter = 87;
            internal const int MaxBufferSize = 131072;

            [DllImport("advapi32", EntryPoint = "RegisterTraceGuids", CharSet = CharSet.Unicode)]
            internal static extern unsafe uint RegisterTraceGuids([In] TraceControlCallback requestAddress, [In] void* requestContext, [In] ref Guid controlGuid, [In] uint guidCount, IntPtr traceGuidReg, [In] string mofImagePath, [In] string mofResourceName, out ulong registrationHandle);

            [DllImport("advapi32", EntryPoint = "UnregisterTraceGuids", CharSet = CharSet.Unicode)]
            internal static extern uint UnregisterTraceGuids([In] ulong registrationHandle);

            [DllImport("advapi32", EntryPoint = "GetTraceLoggerHandle", CharSet = CharSet.Unicode)]
            internal static extern ulong GetTraceLoggerHandle([In] IntPtr buffer);

            [DllImport("advapi32", EntryPoint = "TraceEvent", SetLastError = true)]
            internal static extern uint TraceEvent([In] ulong traceHandle, [In] ref TraceEventRecord eventTrace);

            internal enum TraceKind : int
            {
                Start = 1,
                Stop = 2,
                Log = 3,
                Exception = 4,
            }

            internal struct TraceClassInfo
            {
                internal byte Version;
                internal byte Level;
                internal ushort Reserved;
            }

            internal struct EventHeader
            {
                internal ushort Size;
                internal ushort HeaderType;
                internal TraceClassInfo Class;
                internal uint ThreadId;
                internal uint ProcessId;
                internal long TimeStamp;
                internal Guid ProviderId;
                internal uint UserTime;
                internal uint Flags;
            }

            /// <summary>
            /// The strings are marshaled as fixed-size inline UTF-16 buffers, and a longer string
            /// is truncated to fit its buffer.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct TraceEventPayload
            {
                internal ushort Size;
                internal uint Version;
                internal uint Id;
                internal Guid ActivityId;
                internal TraceKind Kind;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                internal string Provider;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                internal string Description;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                internal string Category;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 800)]
                internal string Message;
            }

            internal struct TraceEventRecord
            {
                internal EventHeader Header;
                internal TraceEventPayload Payload;
            }

            internal enum TraceControlCode : int
            {
                Query = 0,
                Reserved1 = 1,
                Reserved2 = 2,
                Reserved3 = 3,
                Enable = 4,
                Disable = 5,
                Reserved6 = 6,
                Reserved7 = 7,
                Reserved8 = 8,
                Reserved9 = 9,
            }

            internal unsafe delegate uint TraceControlCallback(TraceControlCode requestCode, IntPtr requestContext, uint* bufferSize, IntPtr buffer);
        }

        /// <summary>
        /// Trace severity is the severity of the information being recorded in the trace message.
        /// </summary>
        public enum TraceLevel : int
        {
            Off = 0,
            Critical = 1,
            Error = 2,
            Warning = 3,
            Information = 4,
            Verbose = 7,
            Diagnostic = 10,
            Major = 15,
            Minor = 20,
            Detail = 50,
            Everything = 100,
        }
    }
}

// Enable warning for missing comments on public members
#pragma warning restore 1591
