/*
 * Implements the class factory and URL-information handler that RegisterProtocol hands to the URL
 * session. CreateInstance builds a new ProtocolSession for each request. QueryInfo answers a
 * single query option by searching the static protocolRegistry. ParseUrl, CombineUrl and
 * CompareUrls decline with HResult.NotSupported.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    partial class WebBrowserHost
    {
        [Guid("12A06489-7498-4492-BB48-12D35A470AE9")]
        private sealed class ProtocolClassFactory : IComClassFactory, IProtocolInfo
        {
            public uint CreateInstance(IntPtr outerUnknown, ref Guid riid, out IntPtr anInterfacePointer)
            {
                // The pointer is cleared first so it is defined on every return path, including
                // the aggregation refusal.
                anInterfacePointer = IntPtr.Zero;
                if (outerUnknown != IntPtr.Zero)
                {
                    // Aggregation is refused with the value named HResult.NoAggregation.
                    return 2147746064U;
                }
                anInterfacePointer = IntPtr.Zero;
                // The runtime generates this Guid from IInternetProtocol's Guid attribute, so this
                // compares the requested IID with that interface's IID.
                Guid protocolGuid = Marshal.GenerateGuidForType(typeof(IInternetProtocol));
                if (riid == protocolGuid)
                {
                    ProtocolSession session = new ProtocolSession();
                    // GetComInterfaceForObject returns a pointer with a reference already held for
                    // the caller, so the native side owns the new session.
                    anInterfacePointer = Marshal.GetComInterfaceForObject(session, typeof(IInternetProtocol));
                    return 0U;
                }
                // Any other IID gets HResult.NoInterface and a null pointer.
                return 2147500034U;
            }

            public uint LockServer(bool lockServer)
            {
                return 0U;
            }

            public uint ParseUrl(string url, uint parseAction, uint parseFlags, IntPtr result, uint resultSize, out uint resultLength, uint reserved)
            {
                resultLength = 0U;
                // ParseUrl, CombineUrl and CompareUrls all decline with HResult.NotSupported and
                // write nothing.
                return 2148270097U;
            }

            public uint CombineUrl(string baseUrl, string relativeUrl, uint combineFlags, IntPtr result, uint resultSize, out uint resultLength, uint reserved)
            {
                resultLength = 0U;
                return 2148270097U;
            }

            public uint CompareUrls(string firstUrl, string secondUrl, uint compareFlags)
            {
                return 2148270097U;
            }

            public uint QueryInfo(string url, uint queryOption, uint queryFlags, IntPtr pBuffer, uint bufferSize, ref uint pcEaten, uint reserved)
            {
                // Only query option 7 is answered. The first navigator, in hashtable order, whose
                // Location matches the start of url ignoring case supplies the answer. For
                // example, "asmres:x" matches the Location "asmres".
                if (queryOption == 7U)
                {
                    foreach (DictionaryEntry entry in WebBrowserHost.protocolRegistry)
                    {
                        IWebNavigator navigator = entry.Value as IWebNavigator;
                        if (string.Compare(url, 0, navigator.Location, 0, navigator.Location.Length, true) == 0)
                        {
                            // Writes the 4-byte integer 1 when navigator.Navigate is true and 0
                            // otherwise. pBuffer must have room for 4 bytes, and pcEaten reports
                            // those 4.
                            Marshal.Copy((navigator.Navigate ? TrueBytes : FalseBytes), 0, pBuffer, 4);
                            pcEaten = 4U;
                            return 0U;
                        }
                    }
                }
                return 2148270097U;
            }

            /// <summary>
            /// BitConverter.GetBytes(1) gives a 4-byte int in machine byte order; FalseBytes is
            /// four zero bytes.
            /// </summary>
            private static readonly byte[] TrueBytes = BitConverter.GetBytes(1);

            private static readonly byte[] FalseBytes = new byte[4];
        }
    }
}
