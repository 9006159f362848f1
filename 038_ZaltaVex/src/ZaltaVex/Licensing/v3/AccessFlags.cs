/*
 * Bit flags that combine with |; Empty is 0 and Owner is 0x80.
 */
using System;

namespace ZaltaVex.Licensing.v3;

[Flags]
public enum AccessFlags
{
	Empty = 0,
	Read = 1,
	Write = 2,
	Execute = 4,
	Delete = 8,
	Create = 0x10,
	Modify = 0x20,
	Admin = 0x40,
	Owner = 0x80
}
