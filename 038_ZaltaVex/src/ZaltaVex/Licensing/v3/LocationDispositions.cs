/*
 * Combinable location flags; NotSet is 0 and the other bits can be OR-ed.
 */
using System;

namespace ZaltaVex.Licensing.v3;

[Flags]
internal enum LocationDispositions
{
	NotSet = 0,
	FileSystem = 1,
	Embedded = 2,
	Shared = 4
}
