/*
 * Machine kinds; Any is 0, so it is the default value.
 */
namespace ZaltaVex.Licensing.v3;

internal enum MachineType
{
	Any,
	Desktop,
	Laptop
}
