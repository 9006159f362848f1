/*
 * Contracts and enums for the licensing layer. A component checks, loads and stores license values
 * by product code, and a COM dispatch interface carries host callbacks. Other members are a URI
 * navigator, a read-only license view, event and validation delegates, and bit-valued flag sets
 * alongside plain state enums. The license view, the validation delegate and the extendable limit
 * share LicenseValuesDictionary, ValidationContext and ValidationResult.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Extends IComponent and IDisposable, so implementations can sit on a designer surface and
    /// must be disposed. LoadLicense and StoreLicense return nothing, so license data moves through
    /// the caller's LicenseValuesDictionary.
    /// </summary>
    internal interface ILicenseComponent : IDisposable, IComponent
    {
        bool HasLicense( string productCode );
        void LoadLicense( string productCode , LicenseValuesDictionary values);
        void StoreLicense( string productCode , LicenseValuesDictionary values);
    }

    /// <summary>
    /// Delegate type of the IChange.Changed event.
    /// </summary>
    internal delegate void ChangedEventHandler( object sender, ChangedArgs e );

    /// <summary>
    /// A late-bound COM interface. InterfaceIsIDispatch sends each call through IDispatch::Invoke
    /// using the method's DispId, so the DispId numbers, not the member order, must match the host
    /// object. The Guid identifies the interface to COM.
    /// </summary>
    [ComImport, TypeLibType( TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable ), InterfaceType( ComInterfaceType.InterfaceIsIDispatch ), Guid( "34A715A0-6587-11D0-924A-0020AFC7AC4D" )]
    internal interface IHostCallbacks
    {
        [MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 102 )]
        void SendText( [In, MarshalAs( UnmanagedType.BStr )] string text );
        [MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 108 )]
        void SetSize( [In] int width, [In] int height );
        [MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 105 )]
        void SetFlag( [In] int flag, [In] bool value );
        [MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 106 )]
        void Reset();
        [MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 104 )]
        void Start();
        [MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 113 )]
        void OpenUrl( [In, MarshalAs( UnmanagedType.BStr )] string url );
        [MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 112 )]
        void SetTitle( [In, MarshalAs( UnmanagedType.BStr )] string title );
        /// <summary>
        /// target is passed as an IDispatch pointer and the five arguments as VARIANTs by
        /// reference; handled is in/out, so its value can come back changed from the host.
        /// </summary>
        [MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 250 )]
        void InvokeScript( [In, MarshalAs( UnmanagedType.IDispatch )] object target, [In, MarshalAs( UnmanagedType.Struct )] ref object arg1, [In, MarshalAs( UnmanagedType.Struct )] ref object arg2, [In, MarshalAs( UnmanagedType.Struct )] ref object arg3, [In, MarshalAs( UnmanagedType.Struct )] ref object arg4, [In, MarshalAs( UnmanagedType.Struct )] ref object arg5, [In, Out] ref bool handled );
        [MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 269 )]
        void SetMode( [In] int mode );
    }

    internal interface IUriNavigator
    {
        bool Navigate { get; }

        string Location { get; }

        bool TryNavigate( Uri uri );
        Stream OpenStream( Uri uri );
    }

    [Flags]
    internal enum LicenseFlags
    {
        None = 0,
        Read = 0x1,
        Write = 0x2,
        Execute = 0x4,
        Admin = 0x8,
        Guest = 0x20,
        ReadWrite = 14,
        Extended = 0x100,
        Full = 14
    }

    /// <summary>
    /// Every member is a getter, so consumers can read a license's owner, key, validity, expiry and
    /// values through this interface but cannot change them.
    /// </summary>
    internal interface ILicenseInfo
    {
        Hashtable Properties { get; }
        string ProductName { get; }
        SecureLicense License { get; }
        string Key { get; }
        string Owner { get; }
        LicenseValuesDictionary Values { get; }
        bool IsValid { get; }
        bool IsTrial { get; }
        string Email { get; }
        string Company { get; }
        string Signature { get; }
        Version Version { get; }
        string Identifier { get; }
        bool IsExpired { get; }
        DateTime ExpiresOn { get; }
    }

    /// <summary>
    /// Single-bit values from 0x1 to 0x100 that can be OR-combined, for example Header | Checksum =
    /// 0x11. Without a Flags attribute, ToString prints that combination as 17.
    /// </summary>
    internal enum FeatureFlags
    {
        None = 0,
        Header = 0x1,
        Body = 0x2,
        Footer = 4,
        Trailer = 8,
        Checksum = 0x10,
        Payload = 0x20,
        Signature = 0x40,
        Padding = 0x80,
        Reserved = 0x100
    }

    /// <summary>
    /// Takes the same context and reportError as IExtendableLimit.Validate, plus an object[] for
    /// extra arguments, and returns a ValidationResult, so a validation routine can be passed as a
    /// delegate.
    /// </summary>
    internal delegate ValidationResult LimitValidationHandler( ValidationContext context, bool reportError, object[] args );

    internal delegate void LicenseEventHandler( object sender, ErrorArgs e );

    /// <summary>
    /// Sequential states from 0 to 6 with None as default; not bit flags, so a value holds one
    /// status at a time.
    /// </summary>
    internal enum LicenseStatus
    {
        None = 0,
        Active = 1,
        Expired = 2,
        Revoked = 3,
        Suspended = 4,
        Pending = 5,
        Invalid = 6
    }

    internal delegate void DataReceivedHandler( object sender, DataArgs e );

    /// <summary>
    /// One bit per permission, from View (1) to Administer (0x80); for example View | Modify = 5.
    /// Administer is a bit of its own and sets no other bit.
    /// </summary>
    [Flags]
    internal enum Permissions
    {
        None = 0,
        View = 0x1,
        Create = 0x2,
        Modify = 0x4,
        Delete = 8,
        Share = 0x10,
        Export = 0x20,
        Import = 0x40,
        Administer = 0x80
    }

    /// <summary>
    /// Idle is 0, so an unassigned field starts as Idle.
    /// </summary>
    internal enum ConnectionState
    {
        Idle = 0,
        Connecting = 1,
        Connected = 2
    }
}
