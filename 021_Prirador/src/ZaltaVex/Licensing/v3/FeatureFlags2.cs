/*
 * Feature permissions stored as bit flags, so single permissions can be combined with bitwise OR.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
    [Flags]
    internal enum FeatureFlags2
    {
        None = 0,
        Read = 1,
        Write = 2,
        Execute = 4,
        Delete = 8,
        Admin = 32,
        /// <summary>
        /// Modify is 14, the union of Write (2), Execute (4) and Delete (8); Mutate has the same
        /// value, so the two compare equal.
        /// </summary>
        Modify = 14,
        Extended = 256,
        Mutate = 14,
    }
}
