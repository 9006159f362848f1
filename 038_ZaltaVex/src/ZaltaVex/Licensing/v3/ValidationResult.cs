/*
 * Validation outcomes; Invalid is 0, the default, and Valid is 4, so the values are not
 * consecutive.
 */
namespace ZaltaVex.Licensing.v3;

internal enum ValidationResult
{
	Invalid = 0,
	Canceled = 1,
	Retry = 2,
	Valid = 4
}
