/*
 * Algorithms a license code can use, with NotSet as the zero default.
 */
namespace ZaltaVex.Licensing.v3 {
	internal enum CodeAlgorithm { 
    NotSet, 
    Custom1, 
    Custom2, 
    Custom3, 
    Custom4, 
    SerialNumber, 
    ActivationCode, 
    Simple, 
    Basic, 
    Advanced,
	}
}
