/*
 * Save target flags; setting both gives 0x3.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Flags]
	internal enum SaveLocations
	{
		NotSet = 0x0,
		OriginalLocation = 0x1,
		SharedFolder = 0x2
	}
}
