/*
 * Declares a contract for sources that say whether they can open a Uri and return a Stream for it,
 * plus a source-kind enum.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
    internal interface IUriSource
    {
        bool Navigate { get; }
        string Name { get; }
        /// <summary>
        /// Reports whether this source accepts the given Uri.
        /// </summary>
        bool CanOpen(Uri uri);
        System.IO.Stream Open(Uri uri);
    }


    internal enum SourceKind
    {
        Default = 0,
        File = 1,
        Http = 2,
        Https = 3,
        Resource = 4,
        Embedded = 5,
        Custom = 6,
        Flag = 524288,
    }
}
