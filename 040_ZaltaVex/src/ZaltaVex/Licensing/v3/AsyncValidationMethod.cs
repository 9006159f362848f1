/*
 * Validation callback that takes a context, an error-reporting flag and arguments, and returns a
 * ValidationResult.
 */
namespace ZaltaVex.Licensing.v3 {
  internal delegate ValidationResult AsyncValidationMethod(SecureLicenseContext context, bool reportError, object[] args);
}
