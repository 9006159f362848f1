/*
 * Declares a COM dispatch event interface so managed code can receive a web browser control's
 * events, such as navigation, download, title, progress and status changes. The runtime matches
 * each incoming call to a member by its DispId rather than by its name or position, so the order
 * of the members here does not matter.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace ZaltaVex.Licensing.v3 {
  /// <summary>
  /// ComImport with this Guid binds to the existing COM interface, and InterfaceIsIDispatch means
  /// events arrive through IDispatch.Invoke, keyed by dispatch id.
  /// </summary>
  [ComImport, Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"), TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface DWebBrowserEvents2 {
    [DispId(102)]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    void StatusTextChange([In, MarshalAs(UnmanagedType.BStr)] string Text);
    [DispId(108)]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    void ProgressChange([In] int Progress, [In] int ProgressMax);
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    [DispId(105)]
    void CommandStateChange([In] int Command, [In] bool Enable);
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    [DispId(106)]
    void DownloadBegin();
    [DispId(104)]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    void DownloadComplete();
    [DispId(113)]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    void TitleChange([In, MarshalAs(UnmanagedType.BStr)] string Text);
    [DispId(112)]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    void PropertyChange([In, MarshalAs(UnmanagedType.BStr)] string szProperty);
    /// <summary>
    /// Cancel is passed by reference, in and out, so a handler that sets it to true can stop the
    /// navigation before it starts; the ref object parameters arrive as VARIANTs.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    [DispId(250)]
    void BeforeNavigate2([In, MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In, MarshalAs(UnmanagedType.Struct)] ref object URL, [In, MarshalAs(UnmanagedType.Struct)] ref object Flags, [In, MarshalAs(UnmanagedType.Struct)] ref object TargetFrameName, [In, MarshalAs(UnmanagedType.Struct)] ref object PostData, [In, MarshalAs(UnmanagedType.Struct)] ref object Headers, [In, Out] ref bool Cancel);
    [DispId(269)]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    void SetSecureLockIcon([In] int SecureLockIcon);
  }
}
