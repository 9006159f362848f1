/*
 * Serializable severity scale; Derived is -1, outside the 0 to 3 range.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal enum ErrorSeverity
	{
		NotSet,
		Low,
		Normal,
		High,
		Derived = -1
	}
}
