/*
 * Machine kinds a license can target: any, desktop or laptop.
 */
using System.Diagnostics.CodeAnalysis;
namespace ZaltaVex.Licensing.v3 {
  [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
  internal enum MachineType { 
    Any, 
    Desktop, 
    Laptop,
  }
}
