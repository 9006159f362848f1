/*
 * Wraps a DynamicMethod so it can be called late-bound. With useDelegate, the delegate is built
 * once in the constructor; otherwise each Invoke builds a new one bound to the target.
 */
using System;
using System.Reflection.Emit;

/// <summary>
/// Dynamic Method Invoker
/// </summary>
internal sealed class DelegateInvoker
{
    // The method we've created
    private DynamicMethod _method;
    private Delegate _methodHandler = null;
    private Type _owner;

    /// <summary>
    /// DelegateInvoker
    /// </summary>
    public DelegateInvoker(DynamicMethod method, Type owner, bool useDelegate)
    {
        _method = method;
        _owner = owner;

        if (useDelegate)
            _methodHandler = _method.CreateDelegate(owner);
    }

    public object Invoke(object target, object[] parameters)
    {
        if (_methodHandler != null)
            return _methodHandler.DynamicInvoke(parameters);
        else
        {
            // A fresh delegate is closed over target on every call, so target matters only on this
            // path; the delegate built in the constructor ignores it.
            return _method.CreateDelegate(_owner, target).DynamicInvoke(parameters);
        }
    }
}
