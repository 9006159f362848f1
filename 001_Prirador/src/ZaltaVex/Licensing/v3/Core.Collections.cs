/*
 * Defines LicenseTier with int values from 0 (Unknown) to 3 (Revoked).
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum LicenseTier : int
	{
		Unknown,
		Active,
		Inactive,
		Revoked
	}
}
