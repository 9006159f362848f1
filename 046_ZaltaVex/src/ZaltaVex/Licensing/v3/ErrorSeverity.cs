/*
 * Severity levels, with Derived at -1 and NotSet as zero.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;

	[Serializable]
	internal enum ErrorSeverity
	{
		Derived = -1,
		High = 3,
		Low = 1,
		Normal = 2,
		NotSet = 0
	}
}
