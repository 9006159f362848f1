/*
 * Declares a late-bound COM dispatch interface, identified by its GUID, through which managed code
 * drives a host object. Calls on it go through IDispatch::Invoke by DispId. The members cover a
 * caption, a size, item visibility, refresh, close, a URL and target, zoom, and a generic Execute
 * call.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZaltaVex.Licensing.v3;

/// <summary>
/// With InterfaceIsIDispatch each call is looked up by its DispId, not by vtable slot, so member
/// order here does not matter but every DispId must match the COM object's.
/// </summary>
[ComImport]
[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
internal interface IComHost
{
	[DispId(102)]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	void SetCaption([In][MarshalAs(UnmanagedType.BStr)] string caption);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[DispId(108)]
	void SetBounds([In] int width, [In] int height);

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
	void SetUrl([In][MarshalAs(UnmanagedType.BStr)] string url);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[DispId(112)]
	void SetTarget([In][MarshalAs(UnmanagedType.BStr)] string target);

	/// <summary>
	/// Five arguments are passed by reference as VARIANTs (UnmanagedType.Struct). The cancel flag
	/// is in/out, so a value the callee sets is seen by the caller after the call.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[DispId(250)]
	void Execute([In][MarshalAs(UnmanagedType.IDispatch)] object dispatch, [In][MarshalAs(UnmanagedType.Struct)] ref object first, [In][MarshalAs(UnmanagedType.Struct)] ref object second, [In][MarshalAs(UnmanagedType.Struct)] ref object third, [In][MarshalAs(UnmanagedType.Struct)] ref object fourth, [In][MarshalAs(UnmanagedType.Struct)] ref object fifth, [In][Out] ref bool cancel);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[DispId(269)]
	void SetZoom([In] int zoom);
}
