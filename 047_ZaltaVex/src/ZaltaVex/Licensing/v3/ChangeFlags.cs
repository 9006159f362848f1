/*
 * Combinable change flags, one distinct bit each, from 1 to 0x80.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Flags]
	internal enum ChangeFlags
	{
		None = 0,
		Name = 1,
		Key = 2,
		Value = 4,
		Expiry = 8,
		Limit = 0x10,
		Activation = 0x20,
		Profile = 0x40,
		Owner = 0x80
	}
}
