/*
 * Orientation levels; Off is 0 and the rest are powers of two.
 */
namespace ZaltaVex.Licensing.v3;

internal enum Orientation
{
	Off,
	Partial = 2,
	Half = 4,
	Full = 8
}
