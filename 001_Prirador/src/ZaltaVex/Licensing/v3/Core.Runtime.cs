/*
 * Defines LicenseKind with explicit int codes; Evaluation (16) is declared after higher values.
 */
using ZaltaVex.Licensing.v3;

namespace ZaltaVex.Licensing.v3
{
	internal enum LicenseKind : int
	{
		None,
		Standard = 48,
		Professional = 64,
		Enterprise = 65,
		Trial = 80,
		Expired = 81,
		Suspended = 82,
		Perpetual = 96,
		Evaluation = 16,
		Extended = 4096
	}
}
