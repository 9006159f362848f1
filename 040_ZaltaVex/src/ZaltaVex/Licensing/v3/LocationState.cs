/*
 * Whether a location is known to be altered, known to be unaltered, or unknown.
 */
namespace ZaltaVex.Licensing.v3 {
	internal enum LocationState { 
    Unknown, 
    Altered, 
    Unaltered, 
	}
}
