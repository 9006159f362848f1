/*
 * Deactivation steps: a permission check and a commit.
 */
namespace ZaltaVex.Licensing.v3{
  public enum DeactivationPhase { 
    CheckPermission, 
    Commit, 
  }
}
