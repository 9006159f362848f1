/*
 * Combinable save targets; setting both gives the value 3.
 */
using System;

namespace ZaltaVex.Licensing.v3;

[Flags]
internal enum SaveLocations
{
	NotSet = 0,
	OriginalLocation = 1,
	SharedFolder = 2
}
