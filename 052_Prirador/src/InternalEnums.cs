/*
 * Internal enumerations; only Flags2 and Permissions carry [Flags], and Permissions mixes a packed
 * value with independent bits.
 */
using System;

internal enum EntryKind
{
    None = 0,
    First = 1,
    Second = 2,
    Third = 3,
    Fourth = 4,
    Fifth = 5,
    Sixth = 6
}

internal enum Level
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3
}

[Flags]
internal enum Flags2
{
    None = 0,
    FlagOne = 1,
    FlagTwo = 2,
    FlagThree = 4,
    FlagFour = 8,
    FlagFive = 16,
    FlagSix = 32,
    FlagSeven = 64,
    FlagEight = 128
}

/// <summary>
/// The values are powers of two, but without [Flags] a combined value has no name and prints as a
/// number.
/// </summary>
internal enum Mode
{
    None = 0,
    Alpha = 2,
    Beta = 4,
    Gamma = 8
}

internal enum Phase
{
    None = 0,
    Start = 1,
    Middle = 2,
    End = 3,
    Done = 4
}

/// <summary>
/// Byte-backed, so every value must fit in 0 to 255.
/// </summary>
internal enum Category : byte
{
    None = 0,
    First = 1,
    Second = 2,
    Third = 3,
    Fourth = 4,
    Fifth = 5,
    Sixth = 6,
    Seventh = 7,
    Eighth = 8,
    Ninth = 9,
    Tenth = 10,
    Eleventh = 11,
    Twelfth = 12,
    Thirteenth = 13,
    Fourteenth = 14,
    Fifteenth = 15,
    Sixteenth = 16
}

internal enum Option
{
    None = 0,
    OptionOne = 1,
    OptionTwo = 2,
    OptionThree = 4
}

/// <summary>
/// No member is 0, so default(Stage) matches none of the named values.
/// </summary>
internal enum Stage
{
    Initial = 1,
    Final = 2
}

[Flags]
internal enum Permissions
{
    /// <summary>
    /// The low three bits (Mask = 7) hold one value from Read to Modify, not separate flags:
    /// Execute (3) equals Read | Write numerically, so test with (p &amp; Mask) == value. Share and
    /// the members above it are single bits that combine with that value.
    /// </summary>
    Mask = 7,
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 3,
    Delete = 4,
    Create = 5,
    Modify = 6,
    Share = 16,
    Admin = 32,
    Audit = 64,
    Owner = 128
}
