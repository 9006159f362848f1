/*
 * Declares the COM class-factory interface that ProtocolClassFactory implements and that
 * IInternetSession.RegisterNameSpace takes, so the URL session can ask for a protocol object per
 * request.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    partial class WebBrowserHost
    {
        [ComImport]
        [Guid("00000001-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IComClassFactory
        {
            /// <summary>
            /// Returns a raw HRESULT; the created pointer comes back through anInterfacePointer.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint CreateInstance([In] IntPtr outerUnknown, [In] ref Guid riid, out IntPtr anInterfacePointer);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint LockServer([In] bool lockServer);
        }
    }
}
