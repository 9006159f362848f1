/*
 * Declares a COM interface, identified by its Guid, that ProtocolSession.Start receives next to
 * the protocol sink. The methods' order sets the native vtable slots, so members must not be
 * reordered.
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
        [Guid("79eac9e1-baf9-11ce-8c82-00aa004ba90b")]
        private interface IBindInfo
        {
            /// <summary>
            /// PreserveSig keeps the uint return as the raw HRESULT, so a failing call returns a
            /// code and does not throw.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint GetBindInfo(out uint bindFlags, [Out, In] IntPtr bindInfo);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint GetBindString([In] uint stringType, [MarshalAs(UnmanagedType.LPWStr), Out, In] ref string value, [In] uint count, [Out, In] ref uint fetched);
        }
    }
}
