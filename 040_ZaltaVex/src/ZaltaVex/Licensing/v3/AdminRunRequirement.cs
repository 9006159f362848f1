/*
 * Three levels of administrator requirement: none, applications and services, or all.
 */
namespace ZaltaVex.Licensing.v3 {
  internal enum AdminRunRequirement {
    No, 
    ApplicationsAndServices,
    All, 
  }
}
