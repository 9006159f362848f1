/*
 * Four typed aliases for RtlMoveMemory, which copies size raw bytes from a managed array or an
 * unmanaged address into a struct passed by ref. Callers pass Marshal.SizeOf of the destination,
 * so exactly one struct's worth is copied.
 */
using System;
using System.Runtime.InteropServices;
namespace Prirador.SharePoint.AlertSendJob.Net.Dns
{

	public class MemoryCopier
	{
		[DllImport("Kernel32.dll", EntryPoint="RtlMoveMemory")]
		public static extern void ByteArray_To_FixedInfo(ref FixedInfo dst,			byte[] src,int size);

		[DllImport("Kernel32.dll", EntryPoint="RtlMoveMemory")]
		public static extern void IntPtr_To_IPAddrString(ref  IPAddrString dst,		IntPtr src,		int size);

		[DllImport("Kernel32.dll", EntryPoint="RtlMoveMemory")]
		public static extern void ByteArray_To_IPAdapterInfo(ref IPAdapterInfo dst,	byte[] src,		int size);

		[DllImport("Kernel32.dll", EntryPoint="RtlMoveMemory")]
		public static extern void IntPtr_To_IPAdapterInfo(ref  IPAdapterInfo dst,	IntPtr src,		int size);
	}	
}
