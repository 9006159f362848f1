/*
 * Validation outcomes; Invalid is zero, and Valid is 4, which leaves 3 unused.
 */
namespace ZaltaVex.Licensing.v3 {
  public enum ValidationResult { 
    Invalid, 
    Canceled, 
    Retry, 
    Valid = 4, 
  }
}
