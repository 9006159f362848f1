/*
 * Combinable edition flags; the two bitness flags sit at 0x10000 and 0x20000, apart from the role
 * and tier bits.
 */
using System;

namespace ZaltaVex.Licensing.v3;

[Flags]
internal enum OSEditions
{
	NotSet = 0,
	Workstation = 1,
	Server = 2,
	TabletPC = 4,
	MediaCenter = 8,
	DomainController = 0x10,
	Home = 0x100000,
	Professional = 0x200000,
	ThirtyTwoBit = 0x20000,
	SixtyFourBit = 0x10000
}
