/*
 * License kinds, with None as the default zero value.
 */
namespace Rhino.Licensing {
	public enum LicenseType {
		None,
		Trial,
		Standard,
		Personal,
		Floating,
		Subscription,
	}
}
