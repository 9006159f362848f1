/*
 * Named bit flags for an int state, with preset combinations of the low three bits.
 */
using System;

[Flags]
internal enum StateFlags : int
{
    /// <summary>
    /// Equals Bit0|Bit1|Bit2 (1+2+4); value 8 has no named member.
    /// </summary>
    AllLowBits = 7,

    None = 0,

    Bit0 = 1,

    Bit1 = 2,

    Bits0And1 = 3,

    Bit2 = 4,

    Bits0And2 = 5,

    Bits1And2 = 6,

    Bit4 = 16,

    Bit5 = 32,

    Bit6 = 64,

    Bit7 = 128,
}
