/*
 * Two invalidation reasons: a new license could not be obtained, or time expired.
 */
namespace Rhino.Licensing{
	public enum InvalidationType{
		CannotGetNewLicense,
		TimeExpired,
	}
}
