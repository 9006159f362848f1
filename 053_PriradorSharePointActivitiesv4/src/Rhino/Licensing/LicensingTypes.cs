/*
 * Enumerates license kinds and the reasons a license can be invalidated.
 */
namespace Rhino.Licensing {
    public enum InvalidationType {
        
        CannotGetNewLicense = 0,
        
        TimeExpired = 1,
    }
    
    public enum LicenseType {
        
        /// <summary>
        /// None is zero, so it is the default value of an unset field.
        /// </summary>
        None = 0,
        
        Trial = 1,
        
        Standard = 2,
        
        Personal = 3,
        
        Floating = 4,
        
        Subscription = 5,
    }
}
