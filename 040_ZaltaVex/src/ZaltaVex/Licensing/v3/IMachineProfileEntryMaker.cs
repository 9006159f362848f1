/*
 * Produces hardware hash strings for a given machine profile entry type.
 */
namespace ZaltaVex.Licensing.v3 {
  internal interface IMachineProfileEntryMaker {
    string[] GetHardwareHash(MachineProfileEntryType type); 
  }
}
