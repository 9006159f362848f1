/*
 * Writes diagnostic messages to the SharePoint ULS trace log. UlsLogger, which the service,
 * helpers and licence check all call, goes through SPDiagnosticsService and takes only MakeTag
 * from UlsEventProvider. UlsEventProvider is a lower-level ETW provider bound to the farm's trace
 * session. It packs each message into a fixed-layout TraceRecord, copies it into unmanaged memory
 * behind a pointer and length descriptor, and writes it as one event, splitting long messages and
 * also offering a flush request to the tracing service.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Threading;

using System.Security;
using System.Security.Principal;
using System.Security.Permissions;

using System.Security.AccessControl;

using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.SocialAggregator
{
    internal static class UlsLogger
    {
        internal static void WriteUlsLog(string formattedMessage)
        {
            // All failures are swallowed so that logging can never break the caller, including
            // callers that log from their own catch blocks.
            try
            {
                // MakeTag packs the four-character string into a uint, which is passed as the
                // trace tag id.
                uint ulTraceagentsf = UlsEventProvider.MakeTag("vssa");
                SPDiagnosticsService.Local.WriteTrace(ulTraceagentsf,
                                                 new SPDiagnosticsCategory("SocAgg",
                                                                    TraceSeverity.Monitorable,
                                                                    EventSeverity.Error),
                                                                    TraceSeverity.Monitorable, // message/event severity
                                                                    "Writing to the ULS log:  {0}",
                                                                    formattedMessage);
            }
            catch
            {
            }
        }
    }

    internal class UlsEventProvider : EventProvider
    {
        #region Constants

        private const uint ContextId = 2;
        private const uint FlushMessageId = 4294967295;
        private const TraceLevel FlushLevel = 0;
        private const string TracingServiceEventHandleName = "Global\\Tracing_Service_Flush_Event";

        #endregion

        #region embeded types

        /// <summary>
        /// These flags mark the pieces of a split message. IsMiddlePart equals IsFirstPart |
        /// IsLastPart, and FlushRequest is ORed onto any of them.
        /// </summary>
        [Flags]
        private enum EventFlags
        {
            None = 0,
            IsFirstPart = 0x00000001,
            IsLastPart = 0x00000002,
            IsMiddlePart = 0x00000003,
            FlushRequest = 0x00000008
        }

        public enum TraceLevel : byte
        {
            Critical = 1,
            Exception = 4,
            Assert = 7,
            Warning = 8,
            Unexpected = 10,
            Monitorable = 15,
            Information = 18,
            High = 20,
            Medium = 50,
            Verbose = 100,
            VerboseEx = 200
        }

        /// <summary>
        /// The layout mirrors the pointer, length and control code descriptor that WriteEvent
        /// reads. The constructor copies the record into newly allocated unmanaged memory, which
        /// Dispose frees.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeEventBuffer : IDisposable
        {
            private IntPtr Ptr;
            private UInt32 Length;
            private UInt32 ControlCode;

            public NativeEventBuffer(TraceRecord data)
            {
                Ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TraceRecord)));
                Marshal.StructureToPtr(data, Ptr, false);
                Length = (UInt32)Marshal.SizeOf(typeof(TraceRecord));
                ControlCode = 0;
            }

            #region IDisposable Members

            void IDisposable.Dispose()
            {
                Marshal.FreeHGlobal(Ptr);
            }

            #endregion
        }

        /// <summary>
        /// Holds unmanaged memory containing a copy of the buffer descriptor, and its pointer is
        /// what WriteEvent receives. It is disposed before the record memory it points into is
        /// freed.
        /// </summary>
        private struct NativeEventPayload : IDisposable
        {
            public IntPtr payloadPointer;

            public NativeEventPayload(NativeEventBuffer buffer)
            {
                payloadPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeEventBuffer)));
                Marshal.StructureToPtr(buffer, payloadPointer, false);
            }

            #region IDisposable Members

            void IDisposable.Dispose()
            {
                Marshal.FreeHGlobal(payloadPointer);
            }

            #endregion
        }

        /// <summary>
        /// Pack 4 and the fixed string sizes set the marshaled layout. ByValTStr keeps at most
        /// SizeConst-1 characters plus a terminator, so names are cut to 31 characters and the
        /// message field holds exactly the 800-character chunks used below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
        private struct TraceRecord
        {
            public UInt16 recordSize;

            public UInt32 m_nContextId;
            public UInt32 m_nMessageId;

            public EventFlags m_nEventFlags;

            public Int64 m_TicksSinceEpochitution;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string m_strModule;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string m_strClass;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string m_strMethod;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 801)]
            public string m_strMessage;
        }

        #endregion

        #region Event handler for ETW callbacks & constructor

        /// <summary>
        /// Binds the provider to the farm's trace session GUID, so constructing it requires a local
        /// SharePoint farm.
        /// </summary>
        public UlsEventProvider()
            : base(SPFarm.Local.TraceSessionGuid)
        {
        }

        private void WriteToEventLogReal(EventFlags flags, uint messageId
            , TraceLevel level
            , string smodule, string sc, string smethod, string smessage)
        {
            // Messages of up to 800 characters, or null, go out as a single event with the
            // caller's flags.
            const int iMsgMaxLength = 800;
            TraceRecord mdata;

            mdata = new TraceRecord();
            mdata.recordSize = (UInt16)Marshal.SizeOf(typeof(TraceRecord));

            mdata.m_nContextId = ContextId;
            mdata.m_nMessageId = messageId;
            mdata.m_TicksSinceEpochitution = DateTime.Now.ToFileTime();
            mdata.m_strModule = smodule;
            mdata.m_strClass = sc;
            mdata.m_strMethod = smethod;

            if (smessage == null || smessage.Length <= iMsgMaxLength)
            {
                mdata.m_strMessage = smessage;
                mdata.m_nEventFlags = flags;
                ActiveEvent(level, mdata);
                return;
            }

            // Too big, split it.
            for (int i = 0; i < smessage.Length; i += iMsgMaxLength)
            {
                // For a 2000-character message, i=0 sends characters 0-799 as the first part. At
                // i=800, characters 800-1599 go as a middle part because 1600 is still below 2000.
                // At i=1600, the last 400 go as the last part. A message of 801 to 1600 characters
                // yields only a first and a last part.
                int msgLength = Math.Min(iMsgMaxLength, (smessage.Length - i));
                mdata.m_strMessage = smessage.Substring(i, msgLength);
                if (i == 0)
                {
                    mdata.m_nEventFlags = EventFlags.IsFirstPart | flags;
                }
                else if (i + iMsgMaxLength < smessage.Length)
                {
                    mdata.m_nEventFlags = EventFlags.IsMiddlePart | flags;
                }
                else
                {
                    mdata.m_nEventFlags = EventFlags.IsLastPart | flags;
                }

                ActiveEvent(level, mdata);
            }
        }

        #endregion

        #region Event writer

        private void ActiveEvent(TraceLevel level, TraceRecord data)
        {
            // Only the level is set in the descriptor; id, version, channel, opcode, task and
            // keywords are all zero.
            EventDescriptor desc = new EventDescriptor(0, 0, 0, (byte)level, 0, 0, 0);
            // The nested usings free the payload copy first and the record memory last, after
            // WriteEvent has returned.
            using (NativeEventBuffer buffer = new NativeEventBuffer(data))
            {
                using (NativeEventPayload payload = new NativeEventPayload(buffer))
                {
                    bool bRet = WriteEvent(ref desc, 1, payload.payloadPointer);
                    if (!bRet)
                    {
                        // A failure is reported only to the console and is not thrown.
                        System.Console.WriteLine("Failed to call WriteEvent for real payload {0}", Marshal.GetLastWin32Error());
                    }
                }
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Logging trace messages to eventlog, using the current process name as module.
        /// </summary>
        public void WriteToEventLog(uint messageId, TraceLevel level, string className, string methodName, string message)
        {
            WriteToEventLogReal(EventFlags.None
                , messageId
                , level
                , _srcModuleName
                , className, methodName
                , message);
        }

        /// <summary>
        /// Logging trace messages to eventlog with an explicit module name.
        /// </summary>
        public void WriteToEventLog(uint messageId, TraceLevel level, string moduleName, string className, string methodName, string message)
        {
            WriteToEventLogReal(EventFlags.None
                , messageId
                , level
                , moduleName
                , className, methodName
                , message);
        }

        /// <summary>
        /// Sends a request to the the trace service to flush its primary log buffers to sinks.
        /// </summary>
        /// <param name="timeOut"> defines how long this should wait(in ms) for trace service to finish flush, 0, default return right away
        /// -1 for infinite wait
        /// </param>
        /// <returns> true = events got flushed </returns>
        public bool FlushTraceLog(int timeOut)
        {
            // A zero timeout only sends the request and reports success without waiting.
            if (timeOut == 0)
            {
                SignalFlush();
                return true;
            }

            // Opens or creates the global manual-reset event, granting services Modify access so
            // the tracing service can signal it. It then sends the flush request and waits. True
            // means the event was set within timeOut milliseconds, and -1 waits without limit.
            EventWaitHandleSecurity security = new EventWaitHandleSecurity();
            EventWaitHandleAccessRule rule =
                new EventWaitHandleAccessRule(
                    new SecurityIdentifier(
                        WellKnownSidType.ServiceSid,
                        null
                    ),
                    EventWaitHandleRights.Modify,
                    AccessControlType.Allow);
            security.SetAccessRule(rule);
            bool createdNew;
            using (EventWaitHandle evengWait =
                new EventWaitHandle(false, EventResetMode.ManualReset, TracingServiceEventHandleName, out createdNew, security))
            {
                SignalFlush();

                if (evengWait.WaitOne(timeOut))
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// wait for default of 5 seconds for flush service to respond
        /// </summary>
        /// <returns></returns>
        public bool FlushTraceLog()
        {
            // Waits up to 5000 ms.
            return FlushTraceLog(5000);
        }

        /// <summary>
        /// Packs the first four characters big-endian, so "abcd" gives 0x61626364. A shorter string
        /// throws, and characters above 0xFF spill into the neighbouring bytes.
        /// </summary>
        public static uint MakeTag(string s)
        {
            return (((uint)s[0]) << 24 | ((uint)s[1]) << 16 | ((uint)s[2]) << 8 | ((uint)s[3]));
        }

        #endregion

        #region non public helper

        private void SignalFlush()
        {
            // following is a special event without a payload. ask Trace Service to flush.
            WriteToEventLogReal(EventFlags.FlushRequest, FlushMessageId, FlushLevel
                , "", "", "", " ");
        }

        #endregion

        #region Module name

        /// <summary>
        /// Captured once when the type is first used, and used as the module name by the overload
        /// that takes none.
        /// </summary>
        static string _srcModuleName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

        #endregion
    }

}
