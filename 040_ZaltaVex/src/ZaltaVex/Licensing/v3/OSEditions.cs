/*
 * Operating system edition flags; bitness uses 0x20000 for 32-bit and 0x10000 for 64-bit.
 */
namespace ZaltaVex.Licensing.v3 {
	[System.Flags]
  internal enum OSEditions { 
    NotSet = 0, 
    Workstation = 1, 
    Server = 2, 
    TabletPC = 4, 
    MediaCenter = 8, 
    DomainController = 0x10, 
    ThirtyTwoBit = 0x20000, 
    SixtyFourBit = 0x10000, 
    Home = 0x100000, 
    Professional = 0x200000,
	}
}
