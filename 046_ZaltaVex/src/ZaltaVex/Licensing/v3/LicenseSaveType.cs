/*
 * Storage requirement levels and save modes; Normal is zero, the default.
 */
namespace ZaltaVex.Licensing.v3
{
	public enum SecureStorageRequirement
	{
		NotRequired,
		RequiredExceptWeb,
		Required
	}

	internal enum LicenseSaveType
	{
		Normal = 0,
		Signing,
		SignatureCheck
	}
}
