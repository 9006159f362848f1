/*
 * Lists the states a license can be in, from error to activated.
 */
namespace Prirador.Licensing {
    internal enum LicenseStatusType {
        
        Error = 0,
        
        Trial = 1,
        
        Locked = 2,
        
        Unlocked = 3,
        
        Activated = 4,
    }
}
