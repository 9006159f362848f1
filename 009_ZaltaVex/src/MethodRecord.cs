/*
 * Base record that adds MethodFlags and signature arrays to EntryBase. IsSecured and IsLocked each
 * read or toggle a single bit of Flags and leave the other bits unchanged.
 */
using System;

internal class MethodRecord : EntryBase
{
	public bool IsSecured
	{
		get
		{
			return (this.Flags & MethodFlags.Secured) == MethodFlags.Secured;
		}
		set
		{
			if (value)
			{
				this.Flags |= MethodFlags.Secured;
			}
			else
			{
				this.Flags &= ~MethodFlags.Secured;
			}
		}
	}

	public bool IsLocked
	{
		get
		{
			return (this.Flags & MethodFlags.Locked) == MethodFlags.Locked;
		}
		set
		{
			if (value)
			{
				this.Flags |= MethodFlags.Locked;
			}
			else
			{
				this.Flags &= ~MethodFlags.Locked;
			}
		}
	}

	public MethodRecord(string name) : base(name)
	{
	}

	public MethodFlags Flags;

	public MethodSignature[] Locals;

	public MethodSignature[] Exports;

	public MethodSignature Parent;
}
