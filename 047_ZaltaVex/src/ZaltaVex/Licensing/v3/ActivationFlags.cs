/*
 * Combinable flags: None, Online, Offline, or both together as 3.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Flags]
	internal enum ActivationFlags
	{
		None = 0,
		Online = 1,
		Offline = 2
	}
}
