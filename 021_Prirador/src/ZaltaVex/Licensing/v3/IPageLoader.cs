/*
 * Contract for a loader that reports whether it can handle a Uri and opens that Uri as a Stream.
 */
using System;
using System.IO;

namespace ZaltaVex.Licensing.v3
{
    internal interface IPageLoader
    {
        bool Navigate { get; }

        string Url { get; }

        bool CanLoad(Uri uri);

        Stream OpenStream(Uri uri);
    }
}
