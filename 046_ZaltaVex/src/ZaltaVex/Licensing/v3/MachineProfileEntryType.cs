/*
 * PartialFlag 0x40000000 lies outside TypeMask, so 0x4000000A & TypeMask yields FarmID.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum MachineProfileEntryType
	{
		FarmID = 0xa,
		ServerID = 0xb,
		TypeMask = 0xFFFFFFF,
		PartialFlag = 0x40000000
	}
}
