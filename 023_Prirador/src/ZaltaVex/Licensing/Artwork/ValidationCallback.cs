/*
 * Validation handler signature that takes a context, an error-reporting flag and extra arguments,
 * and returns a ValidationResult.
 */
namespace ZaltaVex.Licensing.Artwork
{
	internal delegate ValidationResult ValidationCallback(ValidationContext context, bool reportError, object[] args);
}
