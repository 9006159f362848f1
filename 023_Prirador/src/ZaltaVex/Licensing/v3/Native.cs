/*
 * Runs a small machine-code routine to fill a caller's buffer with CPUID data. It picks the 32- or
 * 64-bit byte array, changes the array's memory protection so it can run, and then calls it
 * through CallWindowProcW.
 */
using System;
using System.Runtime.InteropServices;

namespace ZaltaVex.Licensing.v3
{
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal sealed class Native
	{
		// private constructor to prevent instantiation
		private Native()
		{
		}
		
		[DllImport("user32", CharSet=CharSet.Unicode, SetLastError=true, ExactSpelling=true, EntryPoint="CallWindowProcW")]
		private static extern IntPtr ExecuteNative([In] byte[] bytes, IntPtr hWnd, int msg, [In(), Out()] byte[] wParam, IntPtr lParam);
		
		private static void MakeMeRun(byte[] code)
		{
			int old;
			
			// A failed protection change is turned into an exception built from the last Win32
			// error.
			if (!SafeNativeMethods.VirtualProtect(code, (IntPtr)code.Length, 0x40, out old))
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
		}

		public static bool Cpuid(byte[] result)
		{
			byte[] native = SafeNativeMethods.IsWin64 ? _cpuid64Bytes.bytes : _cpuid32Bytes.bytes;
			
			MakeMeRun(native);
			// Returns true when the routine's return value is not zero.
			return ExecuteNative(native, IntPtr.Zero, 0, result, (IntPtr)result.Length) != (IntPtr)0;
		}
	}
}
