/*
 * Wraps an emitted dynamic method and calls it through a delegate of the given type, either one
 * built once without a target or one bound to each call's target.
 */
using System;

internal sealed class MethodResolver
{

    private System.Reflection.Emit.DynamicMethod method;

    private Type delegateType;

    private Delegate cachedDelegate;

    public MethodResolver(System.Reflection.Emit.DynamicMethod method, Type delegateType, bool bindWithoutTarget)
    {
        this.method = method;
        this.delegateType = delegateType;
        // Without this flag, every Invoke builds a fresh delegate bound to that call's target.
        if (bindWithoutTarget)
        {
            this.cachedDelegate = this.method.CreateDelegate(delegateType);
        }
    }

    public object Invoke(object target, object[] args)
    {
        if (this.cachedDelegate != null)
        {
            return this.cachedDelegate.DynamicInvoke(args);
        }
        Delegate boundDelegate = this.method.CreateDelegate(this.delegateType, target);
        return boundDelegate.DynamicInvoke(args);
    }

}
