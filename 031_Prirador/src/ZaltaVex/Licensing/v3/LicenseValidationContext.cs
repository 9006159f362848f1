/*
 * Defines the signature that license validator callbacks must match, plus enums for license codes
 * and activation states with explicit, non-contiguous values.
 */
namespace ZaltaVex.Licensing.v3
{
	internal delegate ValidationResult LicenseValidator(LicenseContext context, bool reportError, object[] args);

	internal enum LicenseCode
	{
		Unknown = 0,
		Expired = 48,
		Invalid = 64,
		Revoked = 65,
		Suspended = 80,
		Pending = 81,
		Blocked = 82,
		Unsupported = 96,
		Flagged = 16,
		Limited = 4096,
	}

	internal enum ActivationState
	{
		Unset = 0,
		Valid = 1,
		Warning = 2,
		Lapsed = 4,
		Rejected = 5,
		Queued = 16,
	}
}
