/*
 * Two phase values: CheckPermission is 0 and Commit is 1.
 */
namespace ZaltaVex.Licensing.v3
{
	public enum DeactivationPhase
	{
		CheckPermission,
		Commit
	}
}
