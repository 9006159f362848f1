/*
 * Declares the pluggable-protocol interface that ProtocolSession implements. The session calls
 * Start with a URL, pulls bytes with Read until it gets a non-zero status, and ends the request
 * with Terminate. Every method keeps PreserveSig, so each returns its HRESULT unchanged, and the
 * declaration order fixes the vtable layout.
 */
namespace ZaltaVex.Licensing.v3
{
    
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    partial class WebBrowserHost
    {
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("79eac9e4-baf9-11ce-8c82-00aa004ba90b")]
        private interface IInternetProtocol
        {
            /// <summary>
            /// protocolSink is the object the implementation reports progress, data availability
            /// and the final result to.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint Start([MarshalAs(UnmanagedType.LPWStr), In] string url, [MarshalAs(UnmanagedType.Interface), In] IProtocolSink protocolSink, [MarshalAs(UnmanagedType.Interface), In] IBindInfo bindInfo, [In] uint flags, [In] IntPtr reserved);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint Continue([In] IntPtr protocolData);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint Abort([In] uint reason, [In] uint options);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint Terminate([In] uint options);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint Suspend();

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint Resume();

            /// <summary>
            /// destination is unmanaged memory with room for count bytes; bytesRead tells the
            /// caller how many were written.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint Read([In] IntPtr destination, [In] uint count, out uint bytesRead);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint Seek([In] long move, [In] uint origin, out ulong newPosition);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint LockRequest([In] uint options);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint UnlockRequest();
        }
    }
}
