/*
 * Validation outcomes: Valid is 0, Expired 1 and Invalid 2.
 */
namespace ZaltaVex.Licensing.v3 {
    internal enum ValidationStatus {
        Valid = 0,        
        Expired = 1,        
        Invalid = 2,        
    }
}
