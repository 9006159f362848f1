/*
 * Contracts the licensing code works through: reading machine profile entries by type, a
 * validation callback, a component that stores, loads and checks licenses by key, a read-only
 * license description, a late-bound COM dispatch interface, and a loader for web resources.
 * Callers depend on these shapes rather than on concrete classes, so any implementation must keep
 * the exact parameter and return types declared here.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Forms;
using System.Collections;
using System.Security;
using System.Security.Policy;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Resources;
using Microsoft.Win32;

namespace ZaltaVex.Licensing.v3
{
    internal interface IMachineProfileReader
    {
        /// <summary>
        /// Entries for one type come back as a string array.
        /// </summary>
        string[] GetEntries(MachineProfileEntryType entryType);
    }

    /// <summary>
    /// The callback answers with a ValidationResult, so it can report Retry or Canceled as well as
    /// Valid or Invalid.
    /// </summary>
    internal delegate ValidationResult ValidationCallback(LicenseContext2 context, bool flag, object[] args);

    /// <summary>
    /// Implementers must also be IComponent and IDisposable; LoadLicense returns void and takes a
    /// caller-supplied dictionary, the same parameter shape as StoreLicense, and HasLicense lets a
    /// caller test a key first.
    /// </summary>
    internal interface ILicenseComponent : IDisposable, IComponent
    {
        void StoreLicense(string key, LicenseValuesDictionary values);
        void LoadLicense(string key, LicenseValuesDictionary values);
        bool HasLicense(string key);
    }

    /// <summary>
    /// Every member is get-only, and ExpiresOn is a non-nullable DateTime, so an implementation
    /// must return some date even when IsExpired has nothing to report.
    /// </summary>
    internal interface ILicenseInfo {
        System.Collections.Hashtable Properties { get; }
        string ProductName { get; }
        SecureLicense License { get; }
        string LicenseKey { get; }
        string Owner { get; }
        LicenseValuesDictionary LicenseValues { get; }
        bool IsTrial { get; }
        bool IsActivated { get; }
        string Email { get; }
        string Company { get; }
        string Name { get; }
        System.Version Version { get; }
        string Edition { get; }
        bool IsExpired { get; }
        System.DateTime ExpiresOn { get; }
    }

    /// <summary>
    /// The GUID binds this to an existing dispatch interface, and InterfaceIsIDispatch routes every
    /// call through IDispatch::Invoke by the DispId on each method, so DispIds, not method order or
    /// names, must match the COM side.
    /// </summary>
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
    [Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface ILicenseServerCom
    {
        /// <summary>
        /// Each method carries PreserveSig, keeping its signature as declared, and InternalCall,
        /// marking the body as supplied by the runtime rather than written in C#.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(102)]
        void SetName([In, MarshalAs(UnmanagedType.BStr)] string name);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(108)]
        void SetSize([In] int current, [In] int maximum);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(105)]
        void SetVisible([In] int command, [In] bool visible);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(106)]
        void Show();

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(104)]
        void Hide();

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(113)]
        void SetUrl([In, MarshalAs(UnmanagedType.BStr)] string url);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(112)]
        void SetStatusText([In, MarshalAs(UnmanagedType.BStr)] string text);

        /// <summary>
        /// The five arguments are VARIANTs passed by reference and cancel is in/out, so the COM
        /// side may replace any of them and the caller must read them after the call.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(250)]
        void ExecuteCommand(
            [In, MarshalAs(UnmanagedType.IDispatch)] object target,
            [In, MarshalAs(UnmanagedType.Struct)] ref object arg1,
            [In, MarshalAs(UnmanagedType.Struct)] ref object arg2,
            [In, MarshalAs(UnmanagedType.Struct)] ref object arg3,
            [In, MarshalAs(UnmanagedType.Struct)] ref object arg4,
            [In, MarshalAs(UnmanagedType.Struct)] ref object arg5,
            [In, Out] ref bool cancel);

        /// <summary>
        /// The state is a raw int, not an enum, so nothing here limits which numbers callers pass.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(269)]
        void SetLockState([In] int state);
    }

    /// <summary>
    /// Navigate and Address are read-only, TryNavigate reports success as a bool, and OpenStream
    /// returns a Stream for a Uri.
    /// </summary>
    internal interface IWebResourceLoader
    {
        bool Navigate { get; }
        bool TryNavigate(Uri uri);
        System.IO.Stream OpenStream(Uri uri);
        string Address { get; }
    }
}
