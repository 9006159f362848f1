/*
 * Signature check outcomes: invalid, valid, or made with different keys.
 */
namespace ZaltaVex.Licensing.v3 {
  public enum VerifySignatureResult{ 
    Invalid, 
    DifferentKeys, 
    Valid, 
  }
}
