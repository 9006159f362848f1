/*
 * Values leave gaps: Grace is 4, Blocked is 8, and Pending through Failed run from 64 to 68.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum LicenseState
	{
		Unknown,
		Trial,
		Licensed = 3,
		Grace,
		Locked = 7,
		Blocked,
		Pending = 64,
		Reserved,
		Transferred,
		Cancelled,
		Failed
	}
}
