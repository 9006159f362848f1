/*
 * Two causes of invalidation, valued 0 and 1 in order.
 */
namespace Rhino.Licensing;

public enum InvalidationType
{
	CannotGetNewLicense,
	TimeExpired
}
