/*
 * A two-value flag in which Inactive is zero, the enum default.
 */
namespace ZaltaVex.Licensing.Limits
{
	internal enum ActivationState
	{
		Inactive = 0,
		Active = 1
	}
}
