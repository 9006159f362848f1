/*
 * License kinds; None is 0, so a default value means no license.
 */
namespace Rhino.Licensing;

public enum LicenseType
{
	None,
	Trial,
	Standard,
	Personal,
	Floating,
	Subscription
}
