/*
 * Declares the Win32 functions the runtime calls through P/Invoke. The WOW64, module,
 * file-control, drive, folder-path and logon declarations are bare externs, and IsWin64 tells
 * callers when file system redirection applies. The GDI and user32 calls sit in private nested
 * classes and are reachable only through wrappers that check a flag read once at type
 * initialization. Off Windows those wrappers make no native call and return false, zero or
 * IntPtr.Zero.
 */
using System;
using System.Runtime.InteropServices;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Win32 entry points the runtime calls. No copy holds the class; written from its callers
    /// (SecureLicenseManager, SecureLicenseContext, PromptMaskedEdit). Off Windows, IsWin64 is false,
    /// so the WOW64 calls are never made.
    /// </summary>
    public static class SafeNativeMethods
    {
        /// <summary>True for a 32-bit process on 64-bit Windows (file system redirection applies).</summary>
        public static bool IsWin64
        {
            // A 32-bit process on 64-bit Windows gives true. A 64-bit process, 32-bit Windows or
            // any non-NT platform gives false.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem; }
        }

        /// <summary>
        /// SetLastError lets a caller read the failure code with Marshal.GetLastWin32Error after a
        /// false return. The value written to oldValue is the one Wow64RevertWow64FsRedirection
        /// needs to restore redirection on the same thread.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetModuleHandle(string moduleName);

        /// <summary>
        /// Export names are ANSI strings, hence CharSet.Ansi. Paired with GetModuleHandle, this
        /// finds an export in a module that is already loaded without loading it.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr module, string procName);

        /// <summary>
        /// Returns an NTSTATUS rather than a bool. The status block and both buffers are plain
        /// arrays, so the caller must size them and pass matching lengths.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern uint NtFsControlFile(IntPtr file, IntPtr evt, IntPtr apcRoutine, IntPtr apcContext, byte[] ioStatusBlock, uint fsControlCode, byte[] inputBuffer, uint inputBufferLength, ulong[] outputBuffer, uint outputBufferLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern uint GetDriveType(string rootPathName);

        /// <summary>
        /// The StringBuilder must already have room for a full path (MAX_PATH characters), because
        /// the function writes into it in place.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHGetFolderPath(IntPtr owner, int folder, IntPtr token, int flags, System.Text.StringBuilder path);

        // GDI and window calls exist on Windows only; elsewhere (Mono on Linux) they do nothing and
        // answer zero, so the controls paint through WinForms alone.
        private static readonly bool Win32 = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Each wrapper returns the neutral value off Windows. With &amp;&amp; the native call is
        /// skipped entirely, and the ?: forms do the same for the int and handle results.
        /// </summary>
        public static bool DeleteObject(IntPtr handle) { return Win32 && Gdi.DeleteObject(handle); }
        public static IntPtr SelectObject(IntPtr dc, IntPtr handle) { return Win32 ? Gdi.SelectObject(dc, handle) : IntPtr.Zero; }
        public static int SetBkMode(IntPtr dc, int mode) { return Win32 ? Gdi.SetBkMode(dc, mode) : 0; }
        public static IntPtr CreatePatternBrush(IntPtr bitmap) { return Win32 ? Gdi.CreatePatternBrush(bitmap) : IntPtr.Zero; }
        public static int SetTextColor(IntPtr dc, int color) { return Win32 ? Gdi.SetTextColor(dc, color) : 0; }
        /// <summary>
        /// size receives a SIZE structure of two 32-bit ints, so the array needs at least 8 bytes.
        /// </summary>
        public static bool GetTextExtentPoint32(IntPtr dc, string text, int length, byte[] size) { return Win32 && Gdi.GetTextExtentPoint32(dc, text, length, size); }
        public static bool TextOut(IntPtr dc, int x, int y, string text, int length) { return Win32 && Gdi.TextOut(dc, x, y, text, length); }
        /// <summary>
        /// rect carries a RECT of four 32-bit ints (left, top, right, bottom), so 16 bytes.
        /// </summary>
        public static int FillRect(IntPtr dc, byte[] rect, IntPtr brush) { return Win32 ? User.FillRect(dc, rect, brush) : 0; }
        public static bool MessageBeep(int type) { return Win32 && User.MessageBeep(type); }
        public static IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam) { return Win32 ? User.SendMessage(window, message, wParam, lParam) : IntPtr.Zero; }

        /// <summary>
        /// Private, so the gdi32 calls can only be reached through the Win32-checked wrappers
        /// above.
        /// </summary>
        private static class Gdi
        {
            [DllImport("gdi32.dll")]
            public static extern bool DeleteObject(IntPtr handle);

            [DllImport("gdi32.dll")]
            public static extern IntPtr SelectObject(IntPtr dc, IntPtr handle);

            [DllImport("gdi32.dll")]
            public static extern int SetBkMode(IntPtr dc, int mode);

            [DllImport("gdi32.dll")]
            public static extern IntPtr CreatePatternBrush(IntPtr bitmap);

            [DllImport("gdi32.dll")]
            public static extern int SetTextColor(IntPtr dc, int color);

            [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
            public static extern bool GetTextExtentPoint32(IntPtr dc, string text, int length, byte[] size);

            [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
            public static extern bool TextOut(IntPtr dc, int x, int y, string text, int length);
        }

        private static class User
        {
            [DllImport("user32.dll")]
            public static extern int FillRect(IntPtr dc, byte[] rect, IntPtr brush);

            [DllImport("user32.dll")]
            public static extern bool MessageBeep(int type);

            [DllImport("user32.dll")]
            public static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
        }

        /// <summary>
        /// A token returned here, and one from DuplicateToken, is a kernel handle that must be
        /// released with CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string user, string domain, string password, int logonType, int provider, ref IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateToken(IntPtr token, int level, ref IntPtr duplicate);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr handle);
    }
}
