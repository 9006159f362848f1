/*
 * Flags for saving to the original location, to a shared folder, or to both.
 */
namespace ZaltaVex.Licensing.v3 {
	[System.Flags]
  internal enum SaveLocations { 
    NotSet = 0, 
    OriginalLocation = 1, 
    SharedFolder = 2,
	}
}
