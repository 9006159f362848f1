/*
 * Declares the protocol-information interface that ProtocolClassFactory also implements, so the
 * URL session can query details about URLs in a registered scheme. Each method writes its results
 * into a buffer supplied by the caller, reports the length separately, and returns a raw HRESULT.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    partial class WebBrowserHost
    {
        [ComImport]
        [Guid("79eac9ec-baf9-11ce-8c82-00aa004ba90b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IProtocolInfo
        {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint ParseUrl([MarshalAs(UnmanagedType.LPWStr)] string url, uint parseAction, uint parseFlags, IntPtr result, uint resultSize, out uint resultLength, uint reserved);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint CombineUrl([MarshalAs(UnmanagedType.LPWStr)] string baseUrl, [MarshalAs(UnmanagedType.LPWStr)] string relativeUrl, uint combineFlags, IntPtr result, uint resultSize, out uint resultLength, uint reserved);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint CompareUrls([MarshalAs(UnmanagedType.LPWStr)] string firstUrl, [MarshalAs(UnmanagedType.LPWStr)] string secondUrl, uint compareFlags);

            /// <summary>
            /// bufferLength is passed by reference, and the implementation sets it to the number of
            /// bytes it wrote into buffer.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint QueryInfo([MarshalAs(UnmanagedType.LPWStr)] string url, uint queryOption, uint queryFlags, IntPtr buffer, uint bufferSize, ref uint bufferLength, uint reserved);
        }
    }
}
