/*
 * Declares a dispatch-only COM interface, so each call goes through IDispatch by its DispId, not
 * by vtable slot. Because of this, the order of methods here has no effect, but every DispId must
 * match the one the component exposes. Strings cross as BSTRs, and FHidden keeps the interface out
 * of type-library browsers.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ZaltaVex.Licensing.v3
{
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
	internal interface ILicenseAutomation
	{
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(102)]
		void SetLicenseKey([In][MarshalAs(UnmanagedType.BStr)] string key);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(108)]
		void SetPosition([In] int x, [In] int y);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(105)]
		void SetEnabled([In] int index, [In] bool enabled);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(106)]
		void Reset();

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(104)]
		void Refresh();

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(113)]
		void SetTitle([In][MarshalAs(UnmanagedType.BStr)] string title);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(112)]
		void SetCaption([In][MarshalAs(UnmanagedType.BStr)] string caption);

		/// <summary>
		/// The target crosses as an IDispatch and the five arguments as VARIANTs passed by
		/// reference. Handled is in and out, so the callee can set it to say the command was taken.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(250)]
		void ExecuteCommand([In][MarshalAs(UnmanagedType.IDispatch)] object target, [In][MarshalAs(UnmanagedType.Struct)] ref object arg1, [In][MarshalAs(UnmanagedType.Struct)] ref object arg2, [In][MarshalAs(UnmanagedType.Struct)] ref object arg3, [In][MarshalAs(UnmanagedType.Struct)] ref object arg4, [In][MarshalAs(UnmanagedType.Struct)] ref object arg5, [In][Out] ref bool handled);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(269)]
		void SetMode([In] int mode);
	}
}
