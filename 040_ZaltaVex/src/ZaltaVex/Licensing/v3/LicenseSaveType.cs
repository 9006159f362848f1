/*
 * Save modes: normal, signing, or signature check.
 */
namespace ZaltaVex.Licensing.v3 {
  internal enum LicenseSaveType { 
    Normal, 
    Signing, 
    SignatureCheck, 
  }
}
