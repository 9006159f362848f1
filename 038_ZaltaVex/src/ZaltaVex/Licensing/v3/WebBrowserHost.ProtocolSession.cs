/*
 * Serves one request for a registered scheme. Start picks the protocolRegistry entry whose
 * Location equals the URL's scheme and whose CanNavigateTo accepts the URI, opens that navigator's
 * stream, and reports the total length to the sink. Each later Read copies up to 8192 bytes
 * through a reused buffer, and a short read reports completion and closes the stream. Terminate
 * and Dispose also close the stream, while Continue, Abort, Suspend, Resume, Seek and the lock
 * methods just return 0. The stream is set only in Start, and Read returns 1 with nothing read
 * while it is null.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    partial class WebBrowserHost
    {
        [Guid("22F8F04F-556F-4DE5-90D6-C3817ED609E8")]
        private sealed class ProtocolSession : IDisposable, IInternetProtocol
        {
            /// <summary>
            /// Stored by Start so that Read reports progress and the final result to the same sink.
            /// </summary>
            private IProtocolSink sink;

            /// <summary>
            /// Opened in Start by the matching navigator. It is null before Start, after the last
            /// short read, and after Terminate.
            /// </summary>
            private Stream stream;

            /// <summary>
            /// Closes the stream if one is still open.
            /// </summary>
            public void Dispose()
            {
                if (stream != null)
                {
                    stream.Close();
                }
                GC.SuppressFinalize(this);
            }

            public uint Start(string url, IProtocolSink protocolSink, IBindInfo bindInfo, uint flags, IntPtr reserved)
            {
                // A flags value of 1 returns success at once, without using the sink or opening a
                // stream; any other non-zero value is declined with HResult.NotSupported.
                if (flags == 1U)
                {
                    return 0U;
                }
                if (flags != 0U)
                {
                    return 2148270097U;
                }
                this.sink = protocolSink;
                this.sink.ReportProgress(1U, "Locating " + url);
                // new Uri throws UriFormatException for a string it cannot parse, and this happens
                // after the "Locating" progress report has already gone out.
                Uri uri = new Uri(url);
                IWebNavigator navigator = null;
                foreach (DictionaryEntry entry in WebBrowserHost.protocolRegistry)
                {
                    IWebNavigator candidate = entry.Value as IWebNavigator;
                    if (string.Compare(uri.Scheme, candidate.Location, true) == 0 && candidate.CanNavigateTo(uri))
                    {
                        navigator = candidate;
                        this.stream = navigator.OpenStream(uri);
                        break;
                    }
                }
                // A matching navigator with Navigate false ends the request with status 204 and no
                // data; any stream it opened stays in the field until Terminate or Dispose closes
                // it.
                if (navigator != null && !navigator.Navigate)
                {
                    this.sink.ReportData(4U, 0U, 0U);
                    this.sink.ReportResult(0U, 204U, "");
                    return 0U;
                }
                // No match, or a null stream from OpenStream, reports NotFound with 404 to the
                // sink and also returns NotFound as the HRESULT.
                if (this.stream == null)
                {
                    this.sink.ReportResult(2148270086U, 404U, "Not found.");
                    return 2148270086U;
                }
                // The total size is Stream.Length cast to uint and is reported as both the
                // progress maximum and the data amount.
                this.sink.ReportData(4U, 0U, (uint)this.stream.Length);
                this.sink.ReportProgress(13U, "");
                return 0U;
            }

            public uint Continue(IntPtr protocolData)
            {
                return 0U;
            }

            public uint Abort(uint reason, uint options)
            {
                return 0U;
            }

            /// <summary>
            /// Closes and clears the stream, so later Read calls return 1 with nothing read; a
            /// second call does nothing more.
            /// </summary>
            public uint Terminate(uint options)
            {
                if (this.stream != null)
                {
                    this.stream.Close();
                    this.stream = null;
                }
                return 0U;
            }

            public uint Suspend()
            {
                return 0U;
            }

            public uint Resume()
            {
                return 0U;
            }

            /// <summary>
            /// Returns 0 after a full chunk, and 1 when the stream is absent or a read came up
            /// short.
            /// </summary>
            public uint Read(IntPtr destination, uint count, out uint bytesRead)
            {
                if (this.stream == null)
                {
                    bytesRead = 0U;
                    return 1U;
                }
                // count is clamped to the 8192-byte buffer: a request for 65536 reads at most
                // 8192, and a request for 100 reads at most 100.
                count = (uint)Math.Min((long)((ulong)count), (long)this.buffer.Length);
                bytesRead = (uint)this.stream.Read(this.buffer, 0, (int)count);
                // Only bytesRead bytes are copied, so destination needs room for the clamped
                // count.
                Marshal.Copy(this.buffer, 0, destination, (int)bytesRead);
                this.sink.ReportProgress(5U, "Downloading...");
                // A short read marks the end. Completion is reported and the stream closed, so
                // later calls return 1 with nothing read.
                if (bytesRead < count)
                {
                    this.sink.ReportData(4U, 100U, 100U);
                    this.sink.ReportResult(0U, 200U, "200 SUCCESS");
                    if (this.stream != null)
                    {
                        this.stream.Close();
                    }
                    this.stream = null;
                }
                // For example, with count 8192 a 20000-byte stream returns 0, then 0, then 1 on
                // the third call after reading 3616 bytes. A 16384-byte stream takes a third call
                // that reads 0 bytes before it returns 1.
                if (bytesRead >= count)
                {
                    return 0U;
                }
                return 1U;
            }

            /// <summary>
            /// Does not move the stream; it reports position 0 and success.
            /// </summary>
            public uint Seek(long move, uint origin, out ulong newPosition)
            {
                newPosition = 0UL;
                return 0U;
            }

            public uint LockRequest(uint options)
            {
                return 0U;
            }

            public uint UnlockRequest()
            {
                return 0U;
            }

            /// <summary>
            /// Reused across Read calls as the staging area between the managed stream and the
            /// caller's unmanaged memory; its length caps the size of each chunk.
            /// </summary>
            private byte[] buffer = new byte[8192];
        }
    }
}
