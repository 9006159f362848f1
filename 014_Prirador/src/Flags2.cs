/*
 * Flag values where Mask covers the low three bits and Flag16 to Flag128 are single higher bits.
 */
using System;
[Flags]
internal enum Flags2
{
    Mask = 7,
    None = 0,
    /// <summary>
    /// Flag1 to Flag6 count up from None as 1 to 6 rather than doubling, so they are values inside
    /// Mask, not separate bits.
    /// </summary>
    Flag1,
    Flag2,
    Flag3,
    Flag4,
    Flag5,
    Flag6,
    Flag16 = 16,
    Flag32 = 32,
    Flag64 = 64,
    Flag128 = 128
}
