/*
 * Returns an array of hardware hash strings for a MachineProfileEntryType.
 */
namespace ZaltaVex.Licensing.v3
{
	internal interface IMachineProfileEntryMaker
	{
		string[] GetHardwareHash(MachineProfileEntryType type);
	}
}
