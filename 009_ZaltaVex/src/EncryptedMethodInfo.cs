/// <summary>
/// Method record whose boolean properties each test or set one EncryptedFlags bit in Attributes.
/// IsSecured here reads the Virtual bit of Attributes, which is separate from the base class's
/// IsSecured over Flags. The cache uses IsExported to choose a delegate bound per call and IsCached
/// to decide whether the built invoker is kept. New instances start with a StackSize of 8.
/// </summary>
internal sealed class EncryptedMethodInfo : MethodRecord
{
	public bool IsSecured
	{
		get
		{
			return (this.Attributes & EncryptedFlags.Virtual) == EncryptedFlags.Virtual;
		}
		set
		{
			if (value)
			{
				this.Attributes |= EncryptedFlags.Virtual;
			}
			else
			{
				this.Attributes &= ~EncryptedFlags.Virtual;
			}
		}
	}

	public bool IsGeneric
	{
		get
		{
			return (this.Attributes & EncryptedFlags.Generic2) == EncryptedFlags.Generic2;
		}
		set
		{
			if (value)
			{
				this.Attributes |= EncryptedFlags.Generic2;
			}
			else
			{
				this.Attributes &= ~EncryptedFlags.Generic2;
			}
		}
	}

	public bool IsExported
	{
		get
		{
			return (this.Attributes & EncryptedFlags.Exported) == EncryptedFlags.Exported;
		}
		set
		{
			if (value)
			{
				this.Attributes |= EncryptedFlags.Exported;
			}
			else
			{
				this.Attributes &= ~EncryptedFlags.Exported;
			}
		}
	}

	public bool IsCached
	{
		get
		{
			return (this.Attributes & EncryptedFlags.Cached) == EncryptedFlags.Cached;
		}
		set
		{
			if (value)
			{
				this.Attributes |= EncryptedFlags.Cached;
			}
			else
			{
				this.Attributes &= ~EncryptedFlags.Cached;
			}
		}
	}

	public EncryptedMethodInfo(string name) : base(name)
	{
		this.StackSize = 8;
	}

	public EncryptedFlags Attributes;

	public MethodSignature[] Parameters;

	public MethodBodyInfo[] Locals2;

	public int StackSize;

	public long Token;

	public object Tag;

	internal ঢ় Source;
}
