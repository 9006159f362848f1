/*
 * Three-level requirement, from No through ApplicationsAndServices to All, valued 0 to 2.
 */
namespace ZaltaVex.Licensing.v3
{
    internal enum AdminRunRequirement
    {
        No,
        ApplicationsAndServices,
        All
    }
}
