/*
 * Machine kinds; Any is zero and the default.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum MachineType
	{
		Any = 0,
		Desktop,
		Laptop
	}
}
