/*
 * Lists the license states. Error is zero, so an unset LicenseStatusType reads as Error.
 */
namespace Prirador.Licensing
{
    public enum LicenseStatusType
    {
        Error = 0,
        Trial = 1,
        Locked = 2,
        Unlocked = 3,
        Activated = 4
    }
}
