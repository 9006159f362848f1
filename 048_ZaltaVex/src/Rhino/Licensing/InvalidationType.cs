/*
 * Lists two invalidation cases, and CannotGetNewLicense, being 0, is the default.
 */
namespace Rhino.Licensing
{
	public enum InvalidationType
	{
		CannotGetNewLicense,
		TimeExpired
	}
}
