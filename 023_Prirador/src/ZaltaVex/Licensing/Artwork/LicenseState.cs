/*
 * Five license states, from Unlicensed at 0 to Revoked at 4.
 */
namespace ZaltaVex.Licensing.Artwork
{
	internal enum LicenseState
	{
		Unlicensed,
		Trial,
		Licensed,
		Expired,
		Revoked
	}
}
