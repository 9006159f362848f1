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
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem; }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr module, string procName);

        [DllImport("ntdll.dll")]
        public static extern uint NtFsControlFile(IntPtr file, IntPtr evt, IntPtr apcRoutine, IntPtr apcContext, byte[] ioStatusBlock, uint fsControlCode, byte[] inputBuffer, uint inputBufferLength, ulong[] outputBuffer, uint outputBufferLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern uint GetDriveType(string rootPathName);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHGetFolderPath(IntPtr owner, int folder, IntPtr token, int flags, System.Text.StringBuilder path);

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

        [DllImport("user32.dll")]
        public static extern int FillRect(IntPtr dc, byte[] rect, IntPtr brush);

        [DllImport("user32.dll")]
        public static extern bool MessageBeep(int type);
    }
}
