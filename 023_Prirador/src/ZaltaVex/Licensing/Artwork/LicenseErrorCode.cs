/*
 * License error codes: Ok is 0, then 1, 2, 4, 5 and 16.
 */
namespace ZaltaVex.Licensing.Artwork
{
	internal enum LicenseErrorCode
	{
		Ok,
		ExpiredKey,
		InvalidKey,
		Tampered = 4,
		ClockRollback,
		ServerUnreachable = 16
	}
}
