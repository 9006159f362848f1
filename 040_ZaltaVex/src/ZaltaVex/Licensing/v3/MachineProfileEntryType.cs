/*
 * Entry types start at 10; TypeMask keeps the low 28 bits and PartialFlag is bit 30.
 */
namespace ZaltaVex.Licensing.v3 {
  internal enum MachineProfileEntryType {
    FarmID = 10, 
    ServerID, 
    TypeMask = 0xFFFFFFF, 
    PartialFlag = 1 << 30,
  }
}
