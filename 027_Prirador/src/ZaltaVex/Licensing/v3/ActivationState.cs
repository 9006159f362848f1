/*
 * Three activation states, Inactive, Active and Pending, numbered 0 to 2.
 */
namespace ZaltaVex.Licensing.v3 {
    internal enum ActivationState {
        Inactive = 0,        
        Active = 1,        
        Pending = 2,        
    }
}
