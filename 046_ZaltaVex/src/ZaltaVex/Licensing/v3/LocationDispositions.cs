/*
 * Location bits combine, so FileSystem | Shared gives 0x5.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Flags]
	internal enum LocationDispositions
	{
		NotSet = 0,
		FileSystem = 0x1,
		Embedded = 0x2,
		Shared = 0x4,
	}
}
