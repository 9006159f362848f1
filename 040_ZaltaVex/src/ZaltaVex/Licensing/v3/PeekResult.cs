/*
 * Peek outcomes on the distinct bits 2, 4 and 8, with Unknown as zero.
 */
namespace ZaltaVex.Licensing.v3 {
	internal enum PeekResult{ 
    Unknown, 
    Invalid = 2, 
    NeedsUser = 4, 
    Valid = 8,
	}
}
