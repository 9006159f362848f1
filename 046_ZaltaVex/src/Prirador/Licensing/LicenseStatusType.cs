/*
 * Lists license states; Error is zero, so an unset value reads as Error.
 */
namespace Prirador.Licensing
{
	internal enum LicenseStatusType
	{
		Error = 0,
		Trial,
		Locked,
		Unlocked,
		Activated
	}
}
