/*
 * Storage requirement levels: NotRequired, RequiredExceptWeb, Required.
 */
namespace ZaltaVex.Licensing.v3
{
	public enum SecureStorageRequirement
	{
		NotRequired,
		RequiredExceptWeb,
		Required
	}
}
