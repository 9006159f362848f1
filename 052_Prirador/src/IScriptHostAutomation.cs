/*
 * Declares a managed view of an existing COM dispatch interface, so .NET code can call its members
 * through IDispatch late binding rather than through a vtable. The runtime finds the interface by
 * its Guid attribute and routes each call by its DispId, so those numbers must match the COM
 * object. The declaration order and the method names do not need to match. String arguments are
 * marshalled as BSTRs, and no member has a body.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[ComImport]
[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
[Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IScriptHostAutomation
{
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    [DispId(102)]
    void SetScriptName([In] [MarshalAs(UnmanagedType.BStr)] string name);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    [DispId(108)]
    void SetWindowSize([In] int width, [In] int height);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    [DispId(105)]
    void SetVisible([In] int index, [In] bool visible);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    [DispId(106)]
    void Refresh();

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    [DispId(104)]
    void Close();

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    [DispId(113)]
    void SetStatusText([In] [MarshalAs(UnmanagedType.BStr)] string text);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    [DispId(112)]
    void NavigateTo([In] [MarshalAs(UnmanagedType.BStr)] string url);

    /// <summary>
    /// The target is passed as an IDispatch pointer, and each of the five arguments as a VARIANT by
    /// reference. Because cancel is [In][Out], a value the COM side writes to it is copied back
    /// into the caller's variable.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    [DispId(250)]
    void InvokeScript(
        [In] [MarshalAs(UnmanagedType.IDispatch)] object target,
        [In] [MarshalAs(UnmanagedType.Struct)] ref object arg1,
        [In] [MarshalAs(UnmanagedType.Struct)] ref object arg2,
        [In] [MarshalAs(UnmanagedType.Struct)] ref object arg3,
        [In] [MarshalAs(UnmanagedType.Struct)] ref object arg4,
        [In] [MarshalAs(UnmanagedType.Struct)] ref object arg5,
        [In] [Out] ref bool cancel);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    [DispId(269)]
    void SetTimeout([In] int milliseconds);
}
