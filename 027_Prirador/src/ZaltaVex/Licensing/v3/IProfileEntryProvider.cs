/*
 * Returns profile entries as a string array for the MachineProfileEntryType it is given.
 */
namespace ZaltaVex.Licensing.v3 {  
    internal interface IProfileEntryProvider {
        string[] GetProfileEntries(MachineProfileEntryType entryType);
    }
}
