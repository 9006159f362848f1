/*
 * Runs a fixed CPUID byte routine, chosen by process bitness, that fills a caller-supplied array.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace ZaltaVex.Licensing.v3
{
	[SuppressUnmanagedCodeSecurity]

	internal sealed class Native
	{

		[DllImport("user32", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "CallWindowProcW")]
		private static extern IntPtr ExecuteNative([In] byte[] bytes, IntPtr hWnd, int msg, [In, Out] byte[] wParam, IntPtr lParam);

		private Native() { }

		/// <summary>
		/// Changes the memory protection of the array's bytes. A failure is rethrown from the last
		/// Win32 error.
		/// </summary>
		private static void MakeMeRun(byte[] code)
		{
			int lastError;
			if (!SafeNativeMethods.VirtualProtect(code, new IntPtr(code.Length), 0x40, out lastError))
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
		}

		public static bool Cpuid(byte[] result)
		{
			byte[] code = SafeNativeMethods.IsWin64 ? _cpuid64Bytes.bytes : _cpuid32Bytes.bytes;
			MakeMeRun(code);
			// The routine is passed as the window procedure, with the result array as wParam. The
			// method returns true for a non-zero return value.
			return (ExecuteNative(code, IntPtr.Zero, 0, result, new IntPtr(result.Length)) != IntPtr.Zero);
		}
	}
}
