/*
 * Supplies string entries from a machine profile for a requested entry type.
 */
namespace ZaltaVex.Licensing.v3
{
	internal interface IMachineProfile
	{
		string[] GetProfileEntries(MachineProfileEntryType type);
	}
}
