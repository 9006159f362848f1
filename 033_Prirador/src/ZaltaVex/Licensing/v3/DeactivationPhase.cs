/*
 * Names two deactivation phases, CheckPermission as 0 and Commit as 1.
 */
namespace ZaltaVex.Licensing.v3
{
    public enum DeactivationPhase
    {
        CheckPermission = 0,
        Commit = 1
    }
}
