/*
 * Priority levels rising from None at 0 to Critical at 4, so numeric comparison follows their
 * order.
 */
namespace ZaltaVex.Licensing.v3

{
	internal enum LicensePriority
	{
		None = 0,
		Low = 1,
		Medium = 2,
		High = 3,
		Critical = 4
	}
}
