/*
 * Secure storage levels; NotRequired is 0, the default.
 */
namespace ZaltaVex.Licensing.v3;

public enum SecureStorageRequirement
{
	NotRequired,
	RequiredExceptWeb,
	Required
}
