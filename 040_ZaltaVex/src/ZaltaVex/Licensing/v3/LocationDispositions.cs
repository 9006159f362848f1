/*
 * Flags for license locations; each value is a power of two, so they can be combined.
 */
namespace ZaltaVex.Licensing.v3 {
  [System.Flags]
	internal enum LocationDispositions { 
    NotSet = 0, 
    FileSystem = 1, 
    Embedded = 2, 
    Shared = 4, 
	}
}
