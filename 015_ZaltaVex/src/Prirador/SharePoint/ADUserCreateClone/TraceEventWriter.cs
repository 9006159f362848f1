/*
 * Sends trace messages as events to the farm's trace session, whose GUID is taken from
 * SPFarm.Local.TraceSessionGuid when the provider is built. Each message goes into the
 * fixed-layout EventRecord, which is copied to unmanaged memory. A pointer-and-size descriptor for
 * it is also copied to unmanaged memory and handed to EventProvider.WriteEvent. Messages longer
 * than 800 characters are split into several records marked First, Continuation and Last so a
 * reader can join them. WaitForFlush writes a flush-marker record and can wait on a global named
 * event until it is signaled or the timeout passes.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web;
using Microsoft.SharePoint.Administration;
using System.Security.Permissions;

namespace Prirador.SharePoint.ADUserCreateClone
{
	class TraceEventWriter : EventProvider
	{
		/// <summary>
		/// Continuation has both the First and Last bits set; chunk flags are ORed with the
		/// caller's position flag, None for normal writes and Flush for flush markers.
		/// </summary>
		[FlagsAttribute]
		enum ChunkFlags
		{
			None = 0x00,
			First = 0x01,
			Last = 0x02,
			Continuation = 0x03,
			Flush = 0x08,
		}

		/// <summary>
		/// Maximum characters of message text per record; longer messages are sent in chunks of
		/// this size.
		/// </summary>
		private const int PDT_AIF_RECORD_SIZE = 800;
		/// <summary>
		/// Captured once at type initialization and used as the application name by
		/// WriteTraceEventDefault.
		/// </summary>
		private static string callingProcess = Process.GetCurrentProcess().ProcessName;
		private const string WIN_FLUSH_EVENT_NAME = "Global\\Tracing_Service_Flush_Event";
		private const uint MAX_FIELD_SIZE = 32;
		private const uint Version = 2;
		/// <summary>
		/// Thread id written into flush-marker records.
		/// </summary>
		private const uint FlushTid = uint.MaxValue;
		private const EventId NoEventId = 0;

		/// <summary>
		/// Sequential Unicode layout with 4-byte packing fixes the byte image the reader decodes,
		/// so field order and sizes matter; ByValTStr fields are inline null-terminated buffers, so
		/// names keep at most 31 characters and the payload at most 800.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
		struct EventRecord
		{
			public UInt16           Length;                                 
			public UInt32           Version ;                             
			public UInt32           EventIdValue ;                                 
			public ChunkFlags       Flags;                         
			public long             Timestamp;                                 
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)MAX_FIELD_SIZE)]
			public string           AppName;                            
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)MAX_FIELD_SIZE)]
			public string           Category;                        
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)MAX_FIELD_SIZE)]
			public string           Source;      
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = PDT_AIF_RECORD_SIZE + 1)]
			public string           Payload;                              
		}

		/// <summary>
		/// Laid out as one event data descriptor: pointer to the marshalled record, its size in
		/// bytes and a reserved zero.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct NativeBuffer : IDisposable
		{
			#region Fields
			private IntPtr aifTraceEvent;
			private uint aifPayload;
			private uint rputPayload;
			#endregion

			#region Methods
			/// <summary>
			/// Owns the unmanaged copy of the record; the pointer is valid only until Dispose frees
			/// it.
			/// </summary>
			public NativeBuffer(EventRecord payload)
			{
				// Marshall payload into memory
				this.aifTraceEvent = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EventRecord)));
				Marshal.StructureToPtr(payload, this.aifTraceEvent, false);

				this.aifPayload = (uint)Marshal.SizeOf(typeof(EventRecord));
				this.rputPayload = 0;
			}

			void IDisposable.Dispose()
			{
				// Free marshaled data
				Marshal.FreeHGlobal(this.aifTraceEvent);
			}
			#endregion
		}

		/// <summary>
		/// Holds an unmanaged copy of the descriptor itself, because WriteEvent takes a pointer to
		/// descriptors rather than a struct value.
		/// </summary>
		struct NativeBufferHandle : IDisposable
		{
			#region Fields
			public IntPtr Handle;
			#endregion

			#region Methods
			public NativeBufferHandle(NativeBuffer payload)
			{
				//Marshall structure remotely
				this.Handle = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeBuffer)));
				Marshal.StructureToPtr(payload, this.Handle, false);
			}

			void IDisposable.Dispose()
			{
				// Free marshaled data
				Marshal.FreeHGlobal(this.Handle);
			}

			#endregion
		}

		#region Enums and Constants
		#region Eventing Enums
		/// <summary>
		/// Each value is cast to a byte and used as the event descriptor's level.
		/// </summary>
		public enum EventId : byte
		{
			Info = 1,
			Warning = 4,
			Error = 7,
			Debug = 8,
			Timing = 10,
			Query = 15,
			Update = 18,
			Lookup = 20,
			Batch = 50,
			Bulk = 100,
			Large = 200,
		}
		#endregion
		#endregion

		#region Methods
		#region Helper Methods
		private void WriteRealEvent(EventId level, EventRecord payload)
		{
			// Only the level varies; id, version, channel, opcode, task and keywords are all zero.
			EventDescriptor eventDescriptor = new EventDescriptor(0x0, 0x0, 0x0, (byte)level, 0x0, 0, 0);

			// Nested usings free the descriptor copy before the record it points to, and both only
			// after WriteEvent returns.
			using (NativeBuffer marshaledPayload = new NativeBuffer(payload))
			using (NativeBufferHandle marshaledData = new NativeBufferHandle(marshaledPayload))
			{
				// Fire real event payload
				bool   eventResult = WriteEvent(ref eventDescriptor, 1, marshaledData.Handle);

				// A failed write is printed to the console with the last Win32 error rather than
				// thrown.
				if (!eventResult)
				{
					Console.WriteLine("Failed to call WriteEvent for real payload {0}",
						Marshal.GetLastWin32Error());
				}
			}
		}

		void WriteRealEventEx(ChunkFlags position, UInt32 tid, EventId level, string appName, string category, string source, string message)
		{
			const int MSG_SIZE = PDT_AIF_RECORD_SIZE;

			EventRecord payload = new EventRecord();
			int payloadsize = Marshal.SizeOf(typeof(EventRecord));
			// Length holds the marshalled struct size in bytes, cast to 16 bits.
			payload.Length = (UInt16)(payloadsize);
			payload.Version = Version;
			payload.EventIdValue = tid;
			payload.Timestamp = DateTime.Now.ToFileTime();
			payload.AppName = appName;
			payload.Category = category;
			payload.Source = source;

			// Null or short messages go out as a single record carrying only the caller's position
			// flag.
			if (message == null || message.Length <= MSG_SIZE)
			{
				payload.Payload = message;
				payload.Flags = position;
				WriteRealEvent(level, payload);
			}
			else
			{
				int offset;
				int len;
				// For a 2000-character message: offset 0 sends 800 characters flagged First,
				// offset 800 sends 800 flagged Continuation because 1600 < 2000, and offset 1600
				// sends the remaining 400 flagged Last. A 1600-character message gives First then
				// Last.
				for (offset = 0; offset < message.Length; offset += MSG_SIZE)
				{
					len = Math.Min(MSG_SIZE, message.Length - offset);
					payload.Payload = message.Substring(offset, len);
					if (offset == 0)
					{
						payload.Flags = ChunkFlags.First | position;
					}
					else if ((offset + MSG_SIZE) < message.Length)
					{
						payload.Flags = ChunkFlags.Continuation | position;
					}
					else
					{
						payload.Flags = ChunkFlags.Last | position;
					}
					WriteRealEvent(level, payload);
				}
			}
		}
		#endregion

		#region Event Writing Methods

		/// <summary>
		/// Writes a trace event tagged with the name of the current process.
		/// </summary>
		public void WriteTraceEventDefault(UInt32 tid, EventId level, string category, string source, string message)
		{
			WriteRealEventEx(ChunkFlags.None, tid, level, callingProcess, category, source, message);
		}

		/// <summary>
		/// Writes a trace event tagged with the specified application name.
		/// </summary>
		public void WriteTraceEventNamed(UInt32 tid, EventId level, string appName, string category, string source, string message)
		{
			WriteRealEventEx(ChunkFlags.None, tid, level, appName, category, source, message);
		}

		#endregion

		#region Event Triggering

		private void WriteFlush()
		{
			// The flush marker carries the Flush flag, FlushTid, level 0, empty names and a
			// one-space body.
			WriteRealEventEx(ChunkFlags.Flush, FlushTid, NoEventId, "", "", "", " ");
		}

		/// <summary>
		/// Requests the tracing session to flush.
		/// </summary>
		public bool WaitForFlush(int timeOutMilliseconds)
		{
			// A zero timeout only writes the marker and reports true without waiting.
			if (timeOutMilliseconds == 0)
			{
				WriteFlush();
				return true;
			}

			// SETUP
			bool createdNew;
			// Grants Modify on the named event to the service SID so a service process can signal
			// it.
			EventWaitHandleSecurity security = new EventWaitHandleSecurity();
			EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(
				new SecurityIdentifier(WellKnownSidType.ServiceSid, null),
				EventWaitHandleRights.Modify, AccessControlType.Allow);

			security.SetAccessRule(rule);

			// Opens the event if it exists or creates it unsignaled before the marker is written;
			// being manual-reset, a signal set in response stays set until WaitOne sees it.
			using (EventWaitHandle waitForFlush =
				new EventWaitHandle(
					false, // current state is open
					EventResetMode.ManualReset, // user reset needed
					WIN_FLUSH_EVENT_NAME, // event name
					out createdNew,  // did we open existing, or create new?
					security))
			{
				// TRIGGER
				WriteFlush();

				// True if the event was signaled within the timeout, false if the wait timed out.
				return waitForFlush.WaitOne(timeOutMilliseconds);
			}
		}

		/// <summary>
		/// Requests the tracing session to flush. Waits 5000 milliseconds by default
		/// </summary>
		public bool WaitForFlushDefault()
		{
			return WaitForFlush(5000);

		}
		#endregion


		/// <summary>
		/// Generates Selector id based on string.
		/// </summary>
		/// <param name="eventSelector"></param>
		/// <returns></returns>
		public static uint ToFourCc(string eventSelector)
		{
			// Packs the first four characters big-endian into one value, so "ABCD" gives
			// 0x41424344; a string shorter than four characters throws IndexOutOfRangeException,
			// and characters above 0xFF overlap their neighbours' bits.
			return (((uint)eventSelector[0]) << 24)
				| (((uint)eventSelector[1]) << 16)
				| (((uint)eventSelector[2]) << 8)
				| (((uint)eventSelector[3]) << 0);
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Registers the provider under the farm's trace session GUID, so building one requires
		/// access to SPFarm.Local.
		/// </summary>
		public TraceEventWriter()
			: base(Microsoft.SharePoint.Administration.SPFarm.Local.TraceSessionGuid)
		{
		}
		#endregion
	}
}
