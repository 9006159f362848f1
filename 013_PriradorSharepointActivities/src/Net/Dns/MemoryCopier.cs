using System;
using System.Runtime.InteropServices;

namespace Prirador.Sharepoint.Activities.Net.Dns
{
	/// <summary>
	/// Each entry binds kernel32's RtlMoveMemory under a different managed signature, so raw bytes
	/// from a buffer or pointer land directly in a marshaled struct. The size argument must not
	/// exceed the destination struct's size.
	/// </summary>
	public class MemoryCopier
	{
		/*
		* ByteArray_To_FixedInfo
		* 
		* This function finds the structure behind a memory location.
		*/
		[DllImport("kernel32", EntryPoint = "RtlMoveMemory")]
		public static extern void ByteArray_To_FixedInfo(ref FixedInfo dst, byte[] src, int size);


		/*
		* IntPtr_To_IPAddrString
		* 
		* This function finds the structure behind a memory location.
		* 
		*/
		[DllImport("kernel32", EntryPoint = "RtlMoveMemory")]
		public static extern void IntPtr_To_IPAddrString(ref IPAddrString dst, IntPtr src, int size);

		/*
		* ByteArray_To_IPAdapterInfo
		* 
		* This function finds the structure behind a memory location.
		*/
		[DllImport("kernel32", EntryPoint = "RtlMoveMemory")]
		public static extern void ByteArray_To_IPAdapterInfo(ref IPAdapterInfo dst, byte[] src, int size);

		/*
		* IntPtr_To_IPAdapterInfo
		* 
		* This function finds the structure behind a memory location.
		*/
		[DllImport("kernel32", EntryPoint = "RtlMoveMemory")]
		public static extern void IntPtr_To_IPAdapterInfo(ref IPAdapterInfo dst, IntPtr src, int size);
	}
}
