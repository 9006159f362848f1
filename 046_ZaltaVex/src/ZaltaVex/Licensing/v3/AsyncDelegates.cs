/*
 * Delegate for a validation step that returns a ValidationResult from a context, an error flag and
 * arguments.
 */
namespace ZaltaVex.Licensing.v3
{
	internal delegate ValidationResult AsyncValidationMethod(SecureLicenseContext context, bool reportError, object[] args);
}
