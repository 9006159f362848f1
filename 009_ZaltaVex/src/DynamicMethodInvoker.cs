/*
 * Wraps a dynamic method so it can be called through a delegate of a given type. For static
 * methods the delegate is created once in the constructor; otherwise a delegate bound to each
 * call's target is made on every call.
 */
using System;
using System.Reflection.Emit;

internal sealed class DynamicMethodInvoker
{
	public DynamicMethodInvoker(DynamicMethod method, Type delegateType, bool isInstance)
	{
		this.method = method;
		this.delegateType = delegateType;
		if (!isInstance)
		{
			this.staticDelegate = this.method.CreateDelegate(delegateType);
		}
	}

	public object Invoke(object target, object[] args)
	{
		object result;
		if (this.staticDelegate != null)
		{
			result = this.staticDelegate.DynamicInvoke(args);
		}
		else
		{
			result = this.method.CreateDelegate(this.delegateType, target).DynamicInvoke(args);
		}
		return result;
	}

	private DynamicMethod method;

	private Type delegateType;

	private Delegate staticDelegate;
}
