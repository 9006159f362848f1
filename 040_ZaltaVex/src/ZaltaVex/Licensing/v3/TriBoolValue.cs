/*
 * Three-state boolean: No is 0, Yes is 1 and Default is 2.
 */
namespace ZaltaVex.Licensing.v3 { 
  internal enum TriBoolValue { 
    Default = 2,
    Yes = 1,
    No = 0, 
  }
}
