using System;
using System.Web.Services;
using System.Web.Script.Services;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.Chart
{
    internal static class TraceLogger
    {
        #region Utilities
        internal static void LogWebPartMessage(string Msg, string Category)
        {
            try
            {
                // ChartTraceProvider's EventProvider is missing on Mono: the line goes to the farm's ULS log.
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(@"Web Parts", TraceSeverity.Verbose, EventSeverity.Verbose), TraceSeverity.Verbose, Msg + " " + Category);
            }
            catch
            {
                //do not care
            }
        }
        internal static void LogWebPartError(string Msg)
        {
            try
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(@"Web Parts", TraceSeverity.Verbose, EventSeverity.Verbose), TraceSeverity.Verbose, Msg);
            }
            catch
            {
                //do not care
            }
        }
        #endregion Utilities
    }
    #region ChartTraceProvider

    internal class ChartTraceProvider : System.Diagnostics.Eventing.EventProvider
    {
        #region Public API
        /// <summary>
        /// The level of a message written to the trace session.
        /// </summary>
        public enum TraceLevel : byte
        {
            Critical = 1,
            Error = 4,
            Warning = 7,
            Notice = 8,
            Information = 10,
            Diagnostic = 15,
            Usage = 18,
            Debug = 20,
            Audit = 50,
            Performance = 100,
            Custom = 200
        };

        /// <summary>
        /// Write an entry to the trace session, using the current process name as the module name.
        /// </summary>
        /// <param name="id">The id of this entry</param>
        /// <param name="level">The level of the entry</param>
        /// <param name="component">The component name</param>
        /// <param name="category">The category name</param>
        /// <param name="message">Message</param>
        public void WriteProcessMessage(uint id, TraceLevel level, string component, string category, string message)
        {
            InternalWrite(TraceEventFlags.None, id, level, ProcessName, component, category, message);
        }

        /// <summary>
        /// Write an entry to the trace session.
        /// </summary>
        /// <param name="id">The id of this entry</param>
        /// <param name="level">The level of the entry</param>
        /// <param name="module">The module name</param>
        /// <param name="component">The component name</param>
        /// <param name="category">The category name</param>
        /// <param name="message">The message itself</param>
        public void WriteModuleMessage(uint id, TraceLevel level, string module, string component, string category, string message)
        {
            // Log
            InternalWrite(TraceEventFlags.None, id, level, module, component, category, message);
        }

        /// <summary>
        /// The special flush entry flushes the ULS log.  Call just before doing terminating action
        /// </summary>
        private void WriteClearULSLogFlag()
        {
            // Clear the ULS Log
            InternalWrite(TraceEventFlags.Flush, FLUSH_MESSAGE_ID, FLUSH_LEVEL, string.Empty, string.Empty, string.Empty, " ");
        }

        /// <summary>
        /// This routine flushes all entries in the ULS log.  It is the equivalent
        /// to calling the SPDiagnosticsService.FlushTraceLog() API, but does it using
        /// a trace session.
        /// </summary>
        /// <returns></returns>
        public bool WaitForFlush(int milliseconds)
        {
            if (0 == milliseconds)
            {
                WriteClearULSLogFlag();
                return true;
            }

            bool created;
            System.Security.AccessControl.EventWaitHandleSecurity ews = new System.Security.AccessControl.EventWaitHandleSecurity();
            ews.SetAccessRule(
                new System.Security.AccessControl.EventWaitHandleAccessRule(
                    new System.Security.Principal.SecurityIdentifier(
                        System.Security.Principal.WellKnownSidType.ServiceSid, null),
                        System.Security.AccessControl.EventWaitHandleRights.Modify,
                        System.Security.AccessControl.AccessControlType.Allow));

            using (System.Threading.EventWaitHandle ev = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, @"Global\Tracing_Service_Flush_Event", out created, ews))
            {
                WriteClearULSLogFlag();
                return ev.WaitOne(milliseconds);
            }
        }

        /// <summary>
        /// This routine flushes all entries in the ULS log.  It is the equivalent
        /// to calling the SPDiagnosticsService.FlushTraceLog() API, but does it using
        /// a trace session.
        /// This is equivalent to using WaitForFlush(5000)
        /// </summary>
        /// <returns></returns>
        public bool WaitForFlushDefault()
        {
            return WaitForFlush(5000);
        }
        #endregion

        #region Internal Routines
        /// <summary>
        /// This method writes a structure to the trace session directly.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="tEvent"></param>
        private void StructuredEventWrite(TraceLevel level, TraceRecord tEvent)
        {
            // Make a message
            System.Diagnostics.Eventing.EventDescriptor tdEvent = new System.Diagnostics.Eventing.EventDescriptor(0, 0, 0, (byte)level, 0, 0, 0);

            // Marshal the data to an unmanaged pointer
            using (NativeEventPayload tMarshal = new NativeEventPayload(tEvent))
            {
                using (EventDataDescriptor eventDataDescriptor = new EventDataDescriptor(tMarshal))
                {
                    // If this fails, we don't do anything
                    bool returnCode = WriteEvent(ref tdEvent, 1, eventDataDescriptor.DescriptorPointer);
                    if (false == returnCode)
                    {
                        System.Console.WriteLine(@"Failed to call WriteEvent for real payload {0}", System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                        // let's just ignore a failure to log
                    }
                }
            }
        }

        /// <summary>
        /// This method breaks the message into 800 character substrings and loops,
        /// making separate calls to the write definition for each.
        /// </summary>
        /// <param name="flags"></param>
        /// <param name="goodid"></param>
        /// <param name="level"></param>
        /// <param name="module"></param>
        /// <param name="component"></param>
        /// <param name="category"></param>
        /// <param name="message"></param>
        private void InternalWrite(TraceEventFlags flags, uint goodid, TraceLevel level, string module, string component, string category, string message)
        {
            TraceRecord traceEvent = new TraceRecord();
            traceEvent.Size = (ushort)System.Runtime.InteropServices.Marshal.SizeOf(typeof(TraceRecord));
            traceEvent.Version = HEADER_VERSION;
            traceEvent.EventId = goodid;
            traceEvent.Timestamp = System.DateTime.Now.ToFileTime();
            traceEvent.ModuleName = module;
            traceEvent.ComponentName = component;
            traceEvent.CategoryName = category;

            if ((null == message) || (message.Length <= EVENTLOGMAXMESSAGELENGTH))
            {
                traceEvent.Message = message;
                traceEvent.Flags = flags;
                StructuredEventWrite(level, traceEvent);
            }
            else
            {
                // Break it into 800 character substrings and loop
                int currentStartPosition = 0;
                int remainingLength = 0;
                while (currentStartPosition < message.Length)
                {
                    // Figure out how many characters to copy
                    remainingLength = System.Math.Min(EVENTLOGMAXMESSAGELENGTH, message.Length - currentStartPosition);

                    // Copy character section into structure
                    traceEvent.Message = message.Substring(currentStartPosition, remainingLength);

                    // Used for the event viewer the first time
                    if (0 == currentStartPosition)
                        traceEvent.Flags = (TraceEventFlags.First | flags);
                    else if ((currentStartPosition + EVENTLOGMAXMESSAGELENGTH) < message.Length)
                        traceEvent.Flags = (TraceEventFlags.Middle | flags);
                    else
                        traceEvent.Flags = (TraceEventFlags.Last | flags);

                    // Update our position
                    currentStartPosition += EVENTLOGMAXMESSAGELENGTH;

                    // Write it
                    StructuredEventWrite(level, traceEvent);

                } // while
            }
        }

        /// <summary>
        /// Helper method to generate a uint version of a string
        /// </summary>
        /// <param name="fourCC"></param>
        /// <returns></returns>
        static public uint EncodeTag(string fourCC)
        {
            return (((uint)fourCC[0]) << 24) | (((uint)fourCC[1]) << 16) | (((uint)fourCC[2]) << 8) | (uint)fourCC[3];
        }
        #endregion Internal Routines

        #region Structures
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct NativeEventPayload : IDisposable
        {
            private IntPtr pMarshalledData;
            private uint nSize;
            private uint nReserved;

            /// <summary>
            /// Initializes a new instance of the NativeEventPayload structure.
            /// This allocates memory for the unmanaged data strucuture TraceRecord
            /// because we need to marshal data across the process boundary for WriteEvent().
            /// </summary>
            /// <param name="teValue"></param>
            internal NativeEventPayload(TraceRecord teValue)
            {
                pMarshalledData = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(TraceRecord)));
                System.Runtime.InteropServices.Marshal.StructureToPtr(teValue, pMarshalledData, false);
                nSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(TraceRecord));
                nReserved = 0;
            }

            // Call IDispose() to clean up unmanaged memory
            void IDisposable.Dispose()
            {
                // Free the unmanaged memory.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pMarshalledData);
            }
        }

        private struct EventDataDescriptor : IDisposable
        {
            public IntPtr DescriptorPointer;

            /// <summary>
            /// Initializes a new instance of the EventDataDescriptor structure.
            /// This structure wraps a single NativeEventPayload object.
            /// </summary>
            /// <param name="tEvent"></param>
            internal EventDataDescriptor(NativeEventPayload tEvent)
            {
                DescriptorPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeEventPayload)));
                System.Runtime.InteropServices.Marshal.StructureToPtr(tEvent, DescriptorPointer, false);
            }

            // Call IDispose() to clean up unmanaged memory
            void IDisposable.Dispose()
            {
                // Free the unmanaged memory.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(DescriptorPointer);
            }
        }
        #endregion Structures

        #region Enums
        /// <summary>
        /// This flags enumeration marks the part of a split message
        /// and whether the entry flushes the log.
        /// </summary>
        [Flags]
        private enum TraceEventFlags
        {
            None = 0,
            First = 1,
            Last = 2,
            Middle = 3,
            Flush = 8,
        }

        #endregion Enums

        #region Private Data

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct TraceRecord
        {
            public UInt16 Size;
            public UInt32 Version;
            public UInt32 EventId;
            public TraceEventFlags Flags;
            public Int64 Timestamp;

            /// <summary>
            /// The module name, limited to 32 characters.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ModuleName;

            /// <summary>
            /// The component name, limited to 32 characters.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ComponentName;

            /// <summary>
            /// The category name, limited to 32 characters.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string CategoryName;

            /// <summary>
            /// The message text of one entry.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 801)]
            public string Message;
        };
        #endregion Private Data

        /// <summary>
        /// Our constructor.  We bind to the trace session GUID of the local farm.
        /// </summary>
        public ChartTraceProvider()
            : base(Microsoft.SharePoint.Administration.SPFarm.Local.TraceSessionGuid)
        {
        }

        #region Private Data
        /// <summary>
        /// Version of the trace record header.
        /// </summary>
        private const uint HEADER_VERSION = 2;

        /// <summary>
        /// Maximum line length for an EventLog entry.
        /// </summary>
        private const int EVENTLOGMAXMESSAGELENGTH = 800;

        /// <summary>
        /// Constant for flushing a message.
        /// </summary>
        private const uint FLUSH_MESSAGE_ID = uint.MaxValue;

        /// <summary>
        /// Level used for the flush entry.
        /// </summary>
        private const TraceLevel FLUSH_LEVEL = 0;

        /// <summary>
        /// Private string to flush the ULS log
        /// </summary>
        private const string TracingServiceFlushEvent = @"Global\Tracing_Service_Flush_Event";

        /// <summary>
        /// Our hash process name.
        /// </summary>
        static private string ProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
        #endregion Private Data
    }
    #endregion ChartTraceProvider
}
