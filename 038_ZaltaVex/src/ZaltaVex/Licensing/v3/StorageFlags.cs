/*
 * Storage bit flags; Mixed and Combined both equal Remote|Network|Cache, which is 0xE.
 */
using System;

namespace ZaltaVex.Licensing.v3;

[Flags]
internal enum StorageFlags
{
	Empty = 0,
	Local = 1,
	Remote = 2,
	Network = 4,
	Cache = 8,
	Archive = 0x20,
	Mixed = 0xE,
	Extended = 0x100,
	Combined = 0xE
}
