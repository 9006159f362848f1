/*
 * Declares a three-valued source mode and an interface for checking and opening content streams by
 * URI.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
    internal enum SourceMode
    {
        None = 0,
        Cached = 1,
        Remote = 2,
    }

    internal interface IContentSource
    {
        bool Navigate { get; }
        string Source { get; }
        bool TryOpen(Uri uri);
        System.IO.Stream OpenStream(Uri uri);
    }
}
