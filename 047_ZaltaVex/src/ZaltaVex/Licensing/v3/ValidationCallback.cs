/*
 * Takes a validation context, a switch for reporting errors and extra arguments, and returns a
 * ValidationResult.
 */
namespace ZaltaVex.Licensing.v3

{
	internal delegate ValidationResult ValidationCallback(ValidationContext context, bool reportError, object[] args);
}
