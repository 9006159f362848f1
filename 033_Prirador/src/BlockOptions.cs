/*
 * Flag-style block options; Mask is 7, covering the lowest three bits.
 */
using System;

[Flags]
internal enum BlockOptions
{
    Mask = 7,
    None = 0,
    Read = 1,
    Write,
    Execute,
    Delete,
    Admin,
    Hidden,
    Archive = 16,
    Temporary = 32,
    Compressed = 64,
    Encrypted = 128
}
