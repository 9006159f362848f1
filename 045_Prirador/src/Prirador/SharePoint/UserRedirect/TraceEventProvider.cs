using System;
using System.Linq;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;

namespace Prirador.SharePoint.UserRedirect
{
	/// <summary>
	/// Trace provider for the farm's event trace session. Provides methods for writing trace records
	/// and for asking the tracing service to flush its buffers.
	/// </summary>
	internal class TraceEventProvider : EventProvider
	{
		#region Constants

		/// <summary>
		/// Written into each record's Version field.
		/// </summary>
		private const uint PRIRADOR_PROVIDER_BIT = 2;
		private const uint SP_ALL_EVENT_TYPES = 0xFFFFFFFF;
		private const EventLevel SP_NO_ACT_TYPE = 0;
		private const string SEP_FLUSH_EVENT_NAME = @"Global\Tracing_Service_Flush_Event";
		/// <summary>
		/// Must stay below the Message field's SizeConst of 801, which keeps one character for the
		/// terminator.
		/// </summary>
		private const int MAX_MESSAGE_CHUNK = 800;

		#endregion

		#region Members

		/// <summary>
		/// Read once per process and reused as the module name by WriteSimpleEvent.
		/// </summary>
		private static string ProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

		#endregion

		#region Structures

		/// <summary>
		/// Trace record as it is passed to the trace session.
		/// Pack = 4 aligns the fields on 4 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
		private struct EventRecord
		{
			// The size, in bytes, of the structure.
			public ushort Size;

			// The header version of the structure.
			public uint Version;

			// The tag that identifies the event.
			public uint EventId;

			// Chunking and flush flags of the record.
			public ChunkFlags Flags;

			// The system time as a file time, when the event was logged.
			public Int64 Timestamp;

			/// <summary>
			/// Fixed-length inline strings; longer values are cut to fit the field by the
			/// marshaller.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string ModuleName;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string Title;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string Category;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 801)]
			public string Message;
		}

		#endregion

		#region Support classes for interop

		/// <summary>
		/// Makes a copy of the record in unmanaged memory, 
		/// which is kept until disposed.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct RecordHandle : IDisposable
		{
			/// <summary>
			/// Field order and types form the layout that is copied to unmanaged memory, so they
			/// must not be reordered.
			/// </summary>
			private IntPtr Data;
			private UInt32 Size;
			private UInt32 Count;

			/// <summary>
			/// Allocates unmanaged memory that only Dispose frees; the using blocks in WriteRecord
			/// pair each allocation with its release.
			/// </summary>
			public RecordHandle(EventRecord record)
			{
				Data = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EventRecord)));
				Marshal.StructureToPtr(record, Data, false);
				Size = (UInt32)Marshal.SizeOf(typeof(EventRecord));
				Count = 0;
			}

			void IDisposable.Dispose()
			{
				Marshal.FreeHGlobal(Data);
			}
		}

		/// <summary>
		/// Puts the record handle itself into unmanaged memory.
		/// </summary>
		private struct RecordPointerHandle : IDisposable
		{
			/// <summary>
			/// Holds a copy of the RecordHandle, so Data must stay allocated until this pointer has
			/// been written.
			/// </summary>
			public IntPtr Pointer;
			public RecordPointerHandle(RecordHandle handle)
			{
				Pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RecordHandle)));
				Marshal.StructureToPtr(handle, Pointer, false);
			}
			void IDisposable.Dispose()
			{
				Marshal.FreeHGlobal(Pointer);
			}
		}

		#endregion

		#region Enumerations

		/// <summary>
		/// Marks records of a message that was split into several parts, or a flush request.
		/// </summary>
		[Flags]
		private enum ChunkFlags : Int32
		{
			None = 0,
			Start = 1,
			End = 2,
			/// <summary>
			/// Continuation is Start | End (1 | 3 = 3), so a flag test for Start or End also
			/// matches middle parts.
			/// </summary>
			Continuation = 3,
			/// <summary>
			/// Combined with the chunk flags above, which is why the enum is marked [Flags].
			/// </summary>
			Flush = 8,
		}

		/// <summary>
		/// Level of a trace record.
		/// </summary>
		public enum EventLevel : byte
		{
			Critical = 1,
			Error = 4,
			Warning = 7,
			Information = 8,
			Verbose = 10,
			Trace = 15,
			Debug = 18,
			Profile = 20,
			Detail = 50,
			Monitoring = 100,
			Heartbeat = 200
		}

		#endregion

		#region construction

		/// <summary>
		/// Initializes a new instance of the TraceEventProvider class
		/// </summary>
		public TraceEventProvider()
			: base(SPFarm.Local.TraceSessionGuid)
		{
		}

		#endregion construction

		#region Helper methods

		private void WriteRecord(EventLevel level, EventRecord record)
		{
			// Only the level is set in the descriptor; id, version, channel, opcode, task and
			// keywords stay zero.
			EventDescriptor eventDescr = new EventDescriptor(0, 0x0, 0x0, (byte)level, 0x0, 0x0, 0);
			using (RecordHandle recordHandle = new RecordHandle(record))
			using (RecordPointerHandle uwObject = new RecordPointerHandle(recordHandle))
			{
				// WriteEvent returns false on failure; the error is only printed to the console
				// and not thrown.
				var error = WriteEvent(ref eventDescr, 1, uwObject.Pointer);

				if (!error)
				{
					int err = Marshal.GetLastWin32Error();
					Console.WriteLine("Failed to call WriteEvent for real payload {0}", err);
				}
			}
		}

		/// <summary>
		/// Writes a message, split into parts of at most 800 characters when it is longer.
		/// </summary>
		private void WriteRecords(ChunkFlags flags, uint eventId, EventLevel level, string moduleName, string title, string category, string message)
		{
			EventRecord record = new EventRecord()
			{
				Size = (UInt16)Marshal.SizeOf(typeof(EventRecord)),
				Version = PRIRADOR_PROVIDER_BIT,
				EventId = eventId,
				Timestamp = DateTime.Now.ToFileTime(),
				ModuleName = moduleName,
				Title = title,
				Category = category
			};

			// Null or short messages go out as a single record carrying the caller's flags
			// unchanged.
			if (message == null || message.Length <= MAX_MESSAGE_CHUNK)
			{
				record.Message = message;
				record.Flags = flags;
				WriteRecord(level, record);
				return;
			}

			// Example: a 2000-character message gives parts at offsets 0, 800 and 1600, with
			// lengths 800, 800 and 400, flagged Start, Continuation and End.
			for (int offset = 0; offset < message.Length; offset += MAX_MESSAGE_CHUNK)
			{
				int length = Math.Min(MAX_MESSAGE_CHUNK, message.Length - offset);
				record.Message = message.Substring(offset, length);
				if (offset == 0)
				{
					record.Flags = ChunkFlags.Start | flags;
				}
				else if (offset + MAX_MESSAGE_CHUNK < message.Length)
				{
					record.Flags = ChunkFlags.Continuation | flags;
				}
				else
				{
					record.Flags = ChunkFlags.End | flags;
				}
				WriteRecord(level, record);
			}
		}

		/// <summary>
		/// Writes a message with the current process name as module name.
		/// </summary>
		public void WriteSimpleEvent(uint eventId, EventLevel level, string title, string category, string message)
		{
			WriteRecords(ChunkFlags.None, eventId, level, ProcessName, title, category, message);
		}

		/// <summary>
		/// Writes a message with the given module name.
		/// </summary>
		public void WriteEvent2(uint eventId, EventLevel level, string moduleName, string title, string category, string message)
		{
			WriteRecords(ChunkFlags.None, eventId, level, moduleName, title, category, message);
		}

		/// <summary>
		/// Sends a record that asks the tracing service to flush its buffers.
		/// </summary>
		private void SendFlush()
		{
			// Uses the all-types event id and level zero, with a one-space message so the record
			// is never empty.
			WriteRecords(ChunkFlags.Flush, SP_ALL_EVENT_TYPES, SP_NO_ACT_TYPE, string.Empty, string.Empty, string.Empty, " ");
		}

		/// <summary>
		/// Utility method to convert a 4-character string into a uint that ETW uses as a tag.
		/// </summary>
		/// <param name="tag">tag being converted</param>
		/// <returns>representation of a tag as written in native code</returns>
		public static uint ToEventId(string tag)
		{
			// Packs the four characters big-endian into one uint, one character per byte;
			// characters past index 3 are ignored.
			return (uint)tag[0] << 24 | (uint)tag[1] << 16 | (uint)tag[2] << 8 | tag[3];
		}

		/// <summary>
		/// Asks the tracing service to flush its buffers and waits until it signals the flush event.
		/// </summary>
		/// <param name="timeout">the amount of time to wait for the flush event, in ms; 0 means don't wait</param>
		/// <returns>true if the event was signaled or timeout == 0</returns>
		public bool WaitForFlush(Int32 timeout)
		{
			// With no timeout the flush is only requested and success is reported without waiting.
			if (0 == timeout)
			{
				SendFlush();
				return true;
			}

			bool bCreated;

			// Lets service accounts modify the flush event, so the tracing service can set it.
			EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(
				new SecurityIdentifier(WellKnownSidType.ServiceSid, null),
				EventWaitHandleRights.Modify,
				AccessControlType.Allow);

			EventWaitHandleSecurity security = new EventWaitHandleSecurity();
			security.SetAccessRule(rule);

			// The named manual-reset event is opened or created before the flush is sent, so a
			// signal raised right after the send is not missed.
			using (EventWaitHandle flushEvent = new EventWaitHandle(false, EventResetMode.ManualReset, SEP_FLUSH_EVENT_NAME, out bCreated, security))
			{
				SendFlush();

				// Now wait on the event until the service signals it.
				return flushEvent.WaitOne(timeout);
			}
		}

		/// <summary>
		/// Asks the tracing service to flush its buffers, waiting up to 5 seconds.
		/// </summary>
		/// <returns>true if the event was signaled</returns>
		public bool FlushAndWait()
		{
			return WaitForFlush(5000);
		}

		#endregion helper methods
	}
}
