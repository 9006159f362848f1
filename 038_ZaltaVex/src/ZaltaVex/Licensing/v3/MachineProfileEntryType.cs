/*
 * TypeMask keeps the low 28 bits and PartialFlag is bit 30, so (ServerID | PartialFlag) & TypeMask
 * gives 11, which is ServerID.
 */
namespace ZaltaVex.Licensing.v3;

internal enum MachineProfileEntryType
{
	FarmID = 10,
	ServerID = 11,
	PartialFlag = 1073741824,
	TypeMask = 0xFFFFFFF
}
