/*
 * Declares the URL session interface that WebBrowserHost obtains through CoInternetGetSession.
 * RegisterProtocol calls only RegisterNameSpace, to attach ProtocolClassFactory to a scheme name.
 * Only RegisterNameSpace keeps PreserveSig, so its HRESULT comes back to be checked by the caller,
 * while the other members have the interop layer turn a failing HRESULT into an exception.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Runtime.InteropServices;

    partial class WebBrowserHost
    {
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("79eac9e7-baf9-11ce-8c82-00aa004ba90b")]
        private interface IInternetSession
        {
            /// <summary>
            /// patternCount and patterns describe an optional list of URL patterns; the only caller
            /// passes zero and IntPtr.Zero.
            /// </summary>
            [PreserveSig]
            uint RegisterNameSpace([In] [MarshalAs(UnmanagedType.Interface)] IComClassFactory classFactory, [In] ref Guid riid, [In] [MarshalAs(UnmanagedType.LPWStr)] string protocol, [In] uint patternCount, [In] IntPtr patterns, [In] uint reserved);

            void UnregisterNameSpace([In] [MarshalAs(UnmanagedType.Interface)] IComClassFactory classFactory, [In] [MarshalAs(UnmanagedType.LPWStr)] string protocol);

            void RegisterMimeFilter([In] [MarshalAs(UnmanagedType.Interface)] IComClassFactory classFactory, [In] ref Guid riid, [In] [MarshalAs(UnmanagedType.LPWStr)] string mimeType);

            void UnregisterMimeFilter([In] [MarshalAs(UnmanagedType.Interface)] IComClassFactory classFactory, [In] [MarshalAs(UnmanagedType.LPWStr)] string mimeType);

            void CreateBinding([In] IntPtr bindContext, [In] [MarshalAs(UnmanagedType.LPWStr)] string url, [In] IntPtr outerUnknown, [Out] IntPtr unknown, [Out] IntPtr protocol, [In] uint options);

            /// <summary>
            /// SizeParamIndex = 2 tells the marshaller that bufferLength gives the number of
            /// elements in buffer.
            /// </summary>
            void SetSessionOption([In] uint option, [In] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, [In] uint bufferLength, [In] uint reserved);

            void GetSessionOption([In] uint option, [In] [Out] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, [In] [Out] ref uint bufferLength, [In] uint reserved);
        }
    }
}
