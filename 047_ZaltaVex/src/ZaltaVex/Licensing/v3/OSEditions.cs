/*
 * Combinable flags; the word-size bits and the Home and Professional bits sit in high positions.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Flags]
	internal enum OSEditions
	{
		NotSet = 0,
		Workstation = 1,
		Server = 2,
		TabletPC = 4,
		MediaCenter = 8,
		DomainController = 0x10,
		ThirtyTwoBit = 0x20000,
		SixtyFourBit = 0x10000,
		Home = 0x100000,
		Professional = 0x200000
	}
}
