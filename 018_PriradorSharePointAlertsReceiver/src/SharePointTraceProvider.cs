/*
 * Writes trace messages through the farm's SharePoint diagnostics service or, when none is
 * available, directly as ETW events on the farm trace session. TraceMessageWithDetail picks the
 * route. On the ETW route a fixed-layout TracePayload is filled, long messages are split into
 * 800-character pieces, and each piece is copied into unmanaged memory and written through an
 * EtwSession held in the session field. FlushAndWait sends a flush marker by the same ETW write
 * and can wait on a named global event for the signal.
 */
using System;
using System.Diagnostics.Eventing;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

using Microsoft.SharePoint.Administration;

using Process = System.Diagnostics.Process;

namespace Prirador.SharePoint.AlertsReceivers
{
	/// <summary>Native (non-managed) code contract for writing trace messages to the farm trace session</summary>
	/// <remarks>The ETW write is kept in a class of its own (EtwSession): Mono has no EventProvider, so no method that
	/// names it runs there, and a message goes to the farm's diagnostics service where there is one.</remarks>
	internal class SharePointTraceProvider : IDisposable
	{
		private sealed class EtwSession : EventProvider
		{
			/// <summary>
			/// Registers under the local farm's trace session GUID, so constructing it needs
			/// SPFarm.Local.
			/// </summary>
			public EtwSession() : base(SPFarm.Local.TraceSessionGuid) { }
			/// <summary>
			/// Passes the event as one data item whose address points at a NativePayloadBuffer
			/// descriptor.
			/// </summary>
			public bool Write(ref EventDescriptor eventDescriptor, IntPtr data) { return WriteEvent(ref eventDescriptor, 1, data); }
		}

		/// <summary>
		/// Created on the first ETW write and kept until Dispose; stays null while every message
		/// goes through the diagnostics service.
		/// </summary>
		private IDisposable session;

		private const uint PayloadVersion = 2u;
		private const uint FlushSequence = uint.MaxValue;
		/// <summary>
		/// The byte enum's default is 0, which matches none of the named levels.
		/// </summary>
		private const TraceLevel FlushLevel = default(TraceLevel);
		private const string FlushEventName = @"Global\Tracing_Service_Flush_Event";

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct NativePayloadBuffer : IDisposable
		{
			/// <summary>
			/// Pointer, size and type in this order form the descriptor handed to the event write,
			/// so the field order must not change.
			/// </summary>
			private IntPtr _Data;
			private uint _DataSize;
			private uint _DataType;

			public NativePayloadBuffer(TracePayload data)
			{
				// This block is freed by Dispose, which the using block in WriteMessageEventEx
				// calls.
				_Data = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TracePayload)));
				Marshal.StructureToPtr(data, _Data, false);
				_DataSize = (uint) Marshal.SizeOf(typeof(TracePayload));
				_DataType = 0;
			}

			void IDisposable.Dispose() { Marshal.FreeHGlobal(_Data); }
		}

		private struct NativeEventBuffer : IDisposable
		{
			public IntPtr Pointer;

			public NativeEventBuffer(NativePayloadBuffer dataRef)
			{
				// Copies the descriptor by value, so this block holds its own copy of the payload
				// pointer and size.
				Pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativePayloadBuffer)));
				Marshal.StructureToPtr(dataRef, Pointer, false);
			}

			void IDisposable.Dispose() { Marshal.FreeHGlobal(Pointer); }
		}

		[Flags]
		private enum MessageFlags : int
		{
			None = 0,
			Begin = 1,
			End = 2,
			/// <summary>
			/// Continuation carries the bits of Begin and End together.
			/// </summary>
			Continuation = 3,
			Flush = 8
		}

		public enum TraceLevel : byte
		{
			Critical = 1,
			Error = 4,
			Warning = 7,
			Notice = 8,
			Information = 10,
			Verbose = 15,
			Debug = 18,
			Trace = 20,
			Minor = 50,
			Major = 100,
			/// <summary>
			/// Exception and Monitorable share the values of Notice and Verbose.
			/// </summary>
			Severe = 200, Exception = Notice, Monitorable = Verbose
		}

		[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
		private struct TracePayload
		{
			public ushort Size;
			public uint Version;
			public uint ProcessId;
			public MessageFlags Flags;
			public long Timestamp;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string Source;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string Category;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string Operation;

			/// <summary>
			/// 801 characters leave room for 800 characters plus the terminator, matching the
			/// pieces WriteMessageEvent sends.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 801)]
			public string Message;
		}

		private static string ProcessName = Process.GetCurrentProcess().ProcessName;

		public SharePointTraceProvider()
		{ }

		public void Dispose()
		{
			if(session != null)
				session.Dispose();
		}

		private void WriteMessageEventEx(TraceLevel level, TracePayload data)
		{
			// Only the level is set; id, version, channel, opcode, task and keywords are zero.
			EventDescriptor eventDescriptor = new EventDescriptor(0, 0, 0, (byte) level, 0, 0, 0);
			using(NativePayloadBuffer dataRef = new NativePayloadBuffer(data))
			{
				using(NativeEventBuffer refDataStruct = new NativeEventBuffer(dataRef))
				{
					// The session is created here on first use. Both buffers are freed only after
					// the write returns, the inner one first. A failed write is reported on the
					// console, not raised.
					bool ret = ((EtwSession) (session ?? (session = new EtwSession()))).Write(ref eventDescriptor, refDataStruct.Pointer);
					if(!ret)
						System.Console.WriteLine("Failed to call WriteEvent for real payload {0}", Marshal.GetLastWin32Error());
				}
			}
		}

		private void WriteMessageEvent(MessageFlags dataStatus, uint sequence, TraceLevel level, string source, string category, string operation, string message)
		{
			TracePayload data = new TracePayload();

			//add the header force size to make sure it is de-serialized properly
			data.Size = (ushort) Marshal.SizeOf(typeof(TracePayload));
			data.Version = PayloadVersion;
			data.ProcessId = sequence;
			data.Timestamp = DateTime.Now.ToFileTime();
			data.Source = source;
			data.Category = category;
			data.Operation = operation;

			// A null message is sent unchanged with the caller's flags.
			if(message == null || message.Length <= 800)
			{
				data.Message = message;
				data.Flags = dataStatus;
				this.WriteMessageEventEx(level, data);
			}
			else
			{
				// Example: a 2000-character message goes out as 800 characters flagged Begin, then
				// 800 flagged Continuation (800+800 < 2000), then 400 flagged End, each also
				// carrying dataStatus.
				for(int myIndex = 0; myIndex < message.Length; myIndex += 800)
				{
					int howMuch = Math.Min(800, (message.Length - myIndex));
					data.Message = message.Substring(myIndex, howMuch);
					if(myIndex == 0)
						data.Flags = MessageFlags.Begin | dataStatus;
					else if(myIndex + 800 < message.Length)
						data.Flags = MessageFlags.Continuation | dataStatus;
					else
						data.Flags = MessageFlags.End | dataStatus;
					this.WriteMessageEventEx(level, data);
				}
			}
		}

		public void TraceMessage(uint sequence, TraceLevel level, string category, string operation, string message)
		{
			// The source is the current process name, read once when the class loads.
			this.TraceMessageWithDetail(sequence, level, ProcessName, category, operation, message);
		}

		/// <summary>
		/// When the diagnostics service is present, the level is cast to its severity, and source
		/// and operation are not used.
		/// </summary>
		public void TraceMessageWithDetail(uint sequence, TraceLevel level, string source, string category, string operation, string message)
		{
			// The trace levels share their values with SharePoint's trace severities.
			if(SPDiagnosticsService.Local != null)
				SPDiagnosticsService.Local.WriteTrace(sequence, new SPDiagnosticsCategory(category, (TraceSeverity) level, EventSeverity.Information), (TraceSeverity) level, message);
			else
				this.WriteMessageEvent(MessageFlags.None, sequence, level, source, category, operation, message);
		}

		private void SendSignalToService()
		{
			// Sequence uint.MaxValue, level 0 and the Flush flag mark a flush request, sent with a
			// single space as the message.
			this.WriteMessageEvent(MessageFlags.Flush, FlushSequence, FlushLevel, string.Empty, string.Empty, string.Empty, " ");
		}

		/// <summary>Allow flush log entries from buffer to file</summary>
		/// <returns>Is signal received during liTimeout</returns>
		public bool FlushAndWait(int liTimeout)
		{
			// If no waiting is needed 
			if(liTimeout == 0)
			{
				// With no timeout the flush is only sent, and success is reported without waiting.
				this.SendSignalToService();
				return true;
			}

			bool lbWasTheSignalCreated;

			// On Vista and W2k8 the service runs under a restricted account, so we can't create a global event.
			// This is especially important during update, when one process create the object under its account,
			// and since object is left, the second process can't use it.

			EventWaitHandleSecurity es = new EventWaitHandleSecurity();
			// Grants the service SID Modify rights so the service can signal the event whichever
			// account created it.
			es.SetAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.ServiceSid, null), EventWaitHandleRights.Modify, AccessControlType.Allow));

			// Opens the event if it exists, otherwise creates it unsignaled with manual reset. The
			// handle is held before the flush is sent, so a signal that comes before the wait
			// still counts.
			using(EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, FlushEventName, out lbWasTheSignalCreated, es))
			{
				this.SendSignalToService();
				// Returns false when liTimeout milliseconds pass with no signal; -1 waits without
				// limit.
				return waitHandle.WaitOne(liTimeout);
			}
		}

		public bool Flush()
		{
			// Waits up to five seconds.
			return this.FlushAndWait(5000);
		}

		public static uint EncodeFourCC(string id)
		{
			// Packs the first four characters with the first in the high byte: "ABCD" gives
			// 0x41424344. Fewer than four characters throws, and later characters are ignored.
			return (((Convert.ToUInt32(id[0])) << 24) | ((Convert.ToUInt32(id[1])) << 16) | ((Convert.ToUInt32(id[2])) << 8) | (Convert.ToUInt32(id[3])));
		}
	}
}
