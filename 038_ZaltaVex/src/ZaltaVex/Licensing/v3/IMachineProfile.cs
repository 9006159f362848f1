/*
 * Returns the machine profile's string values for one entry type.
 */
namespace ZaltaVex.Licensing.v3;

internal interface IMachineProfile
{
	string[] GetEntryValues(MachineProfileEntryType entryType);
}
