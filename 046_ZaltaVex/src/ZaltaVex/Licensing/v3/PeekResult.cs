/*
 * Peek outcomes on separate bits 0x2, 0x4 and 0x8; Unknown is zero.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum PeekResult
	{
		Unknown = 0x0,
		Invalid = 0x2,
		NeedsUser = 0x4,
		Valid = 0x8
	}
}
