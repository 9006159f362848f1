/*
 * Declares a COM dispatch event interface, hidden in type libraries, for browser events such as
 * navigation start, download start and end, progress, property, status text and title changes.
 * Because the interface is IDispatch-based, each event is matched by its DispId rather than by its
 * position, so the ids must stay exactly as given.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[ComImport, Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"), TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	internal interface DWebBrowserEvents2
	{
		/// <summary>
		/// URL, flags, target frame, post data and headers arrive as VARIANT refs; setting Cancel
		/// to true through its ref stops the navigation.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(250)]
		void BeforeNavigate2([In, MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In, MarshalAs(UnmanagedType.Struct)] ref object URL, [In, MarshalAs(UnmanagedType.Struct)] ref object Flags, [In, MarshalAs(UnmanagedType.Struct)] ref object TargetFrameName, [In, MarshalAs(UnmanagedType.Struct)] ref object PostData, [In, MarshalAs(UnmanagedType.Struct)] ref object Headers, [In, Out] ref bool Cancel);
		[DispId(0x69), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		void CommandStateChange([In] int Command, [In] bool Enable);
		[DispId(0x6a), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		void DownloadBegin();
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x68)]
		void DownloadComplete();
		/// <summary>
		/// Progress is reported against ProgressMax, so the ratio of the two gives the completed
		/// share.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x6c)]
		void ProgressChange([In] int Progress, [In] int ProgressMax);
		[DispId(0x70), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		void PropertyChange([In, MarshalAs(UnmanagedType.BStr)] string szProperty);
		[DispId(0x10d), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		void SetSecureLockIcon([In] int SecureLockIcon);
		[DispId(0x66), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		void StatusTextChange([In, MarshalAs(UnmanagedType.BStr)] string Text);
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x71)]
		void TitleChange([In, MarshalAs(UnmanagedType.BStr)] string Text);
	}
}
