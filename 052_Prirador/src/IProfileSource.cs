/*
 * Supplies machine profile entries as strings for a requested entry type.
 */
using ZaltaVex.Licensing.v3;

internal interface IProfileSource
{
    string[] GetProfileEntries(MachineProfileEntryType entryType);
}
