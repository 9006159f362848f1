/*
 * Numeric license states, from Error (0) through Activated (4).
 */
namespace Prirador.Licensing {
	internal enum LicenseStatusType {
		Error = 0,
		Trial = 1,
		Locked = 2,
		Unlocked = 3,
		Activated = 4,
	}
}
