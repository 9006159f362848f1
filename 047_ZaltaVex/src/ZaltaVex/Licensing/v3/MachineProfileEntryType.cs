/*
 * TypeMask keeps the low 28 bits, and PartialFlag is a separate high bit.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum MachineProfileEntryType
	{
		FarmID = 10,
		ServerID,
		TypeMask = 0xFFFFFFF,
		PartialFlag = 0x40000000
	}
}
