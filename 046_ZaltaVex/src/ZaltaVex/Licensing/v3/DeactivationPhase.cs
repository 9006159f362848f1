/*
 * Deactivation phases: checking permission, then committing.
 */
namespace ZaltaVex.Licensing.v3
{
	public enum DeactivationPhase
	{
		CheckPermission,
		Commit
	}
}
