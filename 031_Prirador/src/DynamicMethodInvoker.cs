/*
 * Defines an item entry whose hidden and read-only states live in one flags field, and a wrapper
 * that invokes a DynamicMethod through a delegate that is either built once up front or bound to a
 * target on each call.
 */
using System;
using System.Reflection.Emit;

internal class ItemEntry : ItemBase
{
	public int flags;
	public ItemNode[] childItems;
	public ItemNode[] linkedItems;
	public ItemNode parentItem;

	public bool IsHidden
	{
		get
		{
			// Each property owns one bit of flags (1 for hidden, 2 for read-only), so setting one
			// leaves the other bits unchanged; e.g. flags = 3 and IsHidden = false gives 3 & ~1 =
			// 2.
			return (flags & 1) == 1;
		}
		set
		{
			if (value)
				flags |= 1;
			else
				flags &= ~1;
		}
	}

	public bool IsReadOnly
	{
		get
		{
			return (flags & 2) == 2;
		}
		set
		{
			if (value)
				flags |= 2;
			else
				flags &= ~2;
		}
	}

	public ItemEntry(string name) : base(name)
	{
	}
}

internal sealed class DynamicMethodInvoker
{
	private DynamicMethod method;
	private Type delegateType;
	private Delegate cachedDelegate;

	public DynamicMethodInvoker(DynamicMethod method, Type delegateType, bool createDelegate)
	{
		this.method = method;
		this.delegateType = delegateType;
		if (createDelegate)
			cachedDelegate = this.method.CreateDelegate(delegateType);
	}

	/// <summary>
	/// When a delegate was cached, target is ignored; otherwise a new delegate is closed over
	/// target on every call.
	/// </summary>
	public object Invoke(object target, object[] args)
	{
		if (cachedDelegate != null)
			return cachedDelegate.DynamicInvoke(args);
		Delegate boundDelegate = method.CreateDelegate(delegateType, target);
		return boundDelegate.DynamicInvoke(args);
	}
}
