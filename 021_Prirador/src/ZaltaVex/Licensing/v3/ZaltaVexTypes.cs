/*
 * Declares the shared vocabulary of a licensing layer. It has enums for license locations, machine
 * and OS identification, network license messages, time and use limits, validation results and
 * features. It also has interfaces for license data, machine profile lookup, license storage and a
 * late-bound COM host. Several of the enums are bit sets, combined with OR and tested with AND;
 * the others are plain states. Delegates fix the signatures of the callbacks for license changes,
 * progress and validation.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Each member is its own bit, so a location can be both FileSystem and Shared (value 5).
    /// NotSet is zero, so HasFlag(NotSet) is true for any value.
    /// </summary>
    [Flags]
    internal enum LocationDispositions
    {
        NotSet = 0,
        FileSystem = 1,
        Embedded = 2,
        Shared = 4
    }

    internal enum LocationState
    {
        Unknown = 0,
        Altered = 1,
        Unaltered = 2
    }

    /// <summary>
    /// FarmID and ServerID sit in the low bits covered by TypeMask (0x0FFFFFFF), while PartialFlag
    /// (0x40000000) sits above that range. For example, FarmID|PartialFlag is 1073741834, and
    /// masking it with TypeMask gives back 10.
    /// </summary>
    internal enum MachineProfileEntryType
    {
        FarmID = 10,
        ServerID = 11,
        TypeMask = 268435455,
        PartialFlag = 1073741824
    }

    internal enum MachineType
    {
        Any = 0,
        Desktop = 1,
        Laptop = 2
    }

    internal enum NetworkMessageCommand
    {
        NotSet = 0,
        Locate = 1,
        InUse = 3,
        RequestUse = 4,
        ReleaseUse = 7,
        ReleaseConfirm = 8,
        Welcome = 64,
        Denied = 65,
        Allowed = 66,
        Reconnect = 67,
        NotManaged = 68
    }

    /// <summary>
    /// Each member is a distinct bit, so one value can hold a role, a bitness and a tier at once.
    /// For example, Server|SixtyFourBit|Professional is 2 + 65536 + 2097152 = 2162690.
    /// </summary>
    [Flags]
    internal enum OSEditions
    {
        NotSet = 0,
        Workstation = 1,
        Server = 2,
        TabletPC = 4,
        MediaCenter = 8,
        DomainController = 16,
        ThirtyTwoBit = 131072,
        SixtyFourBit = 65536,
        Home = 1048576,
        Professional = 2097152
    }

    internal enum OSProduct
    {
        NotSet = 0,
        Windows32s = 48,
        Windows9x = 64,
        WindowsNT = 65,
        Windows2000 = 80,
        WindowsXP = 81,
        Windows2003 = 82,
        WindowsVista = 96,
        WindowsCE = 16,
        Unknown = 4096
    }

    [Flags]
    internal enum SaveLocations
    {
        NotSet = 0,
        OriginalLocation = 1,
        SharedFolder = 2
    }

    public enum SecureStorageRequirement
    {
        NotRequired = 0,
        RequiredExceptWeb = 1,
        Required = 2
    }

    /// <summary>
    /// WebServerOrXmlService equals WebServer|XmlWebService (2|4 = 6), and AnyServerOrService adds
    /// NTService (6|8 = 14). Neither includes NotService or Custom, so (value &amp;
    /// AnyServerOrService) != 0 is false for a value that is Custom only.
    /// </summary>
    [Flags]
    internal enum ServiceTypes
    {
        NotSet = 0,
        NotService = 1,
        WebServer = 2,
        XmlWebService = 4,
        NTService = 8,
        Custom = 16,
        WebServerOrXmlService = 6,
        AnyServerOrService = 14
    }

    internal enum ShowFormOption
    {
        Never = 0,
        Always = 1,
        BeforeExpires = 2,
        AfterExpires = 3,
        FirstTimeAndExpires = 4
    }

    internal enum TimeLimitType
    {
        AtATime = 0,
        Cumulative = 1,
        FromFirstUse = 2,
        SpecificDate = 3
    }

    /// <summary>
    /// No is 0, so default(TriBoolValue) and any zeroed field read as No, not Default. Default has
    /// to be set explicitly.
    /// </summary>
    internal enum TriBoolValue
    {
        Default = 2,
        Yes = 1,
        No = 0
    }

    internal enum UseLimitType
    {
        AtATime = 0,
        Cumulative = 1
    }

    internal enum ValidationResult
    {
        Invalid = 0,
        Canceled = 1,
        Retry = 2,
        Valid = 4
    }

    internal interface ILicenseInfo
    {
        Hashtable Attributes { get; }
        string ProductName { get; }
        SecureLicense License { get; }
        string LicenseKey { get; }
        string OwnerName { get; }
        LicenseValuesDictionary Values { get; }
        bool IsTrial { get; }
        bool IsActivated { get; }
        string Edition { get; }
        string Signature { get; }
        string CustomerEmail { get; }
        Version Version { get; }
        string ProductCode { get; }
        bool IsExpired { get; }
        DateTime ExpiresOn { get; }
    }

    internal interface IMachineProfileReader
    {
        string[] GetProfileEntries(MachineProfileEntryType entryType);
    }

    internal enum SyncState
    {
        Idle = 0,
        Pending = 1,
        Running = 2,
        Completed = 3,
        Failed = 4,
        Cancelled = 5,
        TimedOut = 6
    }

    internal delegate void LicenseChangedHandler(object sender, LicenseChangedEventArgs e);

    internal enum ActivationStep
    {
        NotStarted = 0,
        Started = 1,
        Verified = 2,
        Finished = 3
    }

    /// <summary>
    /// The eight single-bit features fit in one byte. For example, Export|Print|Edit is 7, and
    /// (granted &amp; Share) == Share tests whether Share is granted.
    /// </summary>
    [Flags]
    internal enum FeatureFlags
    {
        NotSet = 0,
        Export = 1,
        Print = 2,
        Edit = 4,
        Share = 8,
        Admin = 16,
        Audit = 32,
        Offline = 64,
        Sync = 128
    }

    internal enum RetryPolicy
    {
        Never = 0,
        Once = 1,
        Always = 2
    }

    internal enum MessageSeverity
    {
        Info = 0,
        Warning = 1,
        Error = 2
    }

    internal delegate void ProgressChangedHandler(object sender, LicenseProgressEventArgs e);

    internal enum CacheMode
    {
        Disabled = 0,
        Memory = 1,
        Disk = 2
    }

    /// <summary>
    /// A dispatch-only COM interface: every call goes through IDispatch by DispId. The DispIds, not
    /// the order of declaration, must match the COM object's members, and the Guid must match its
    /// interface id.
    /// </summary>
    [ComImport]
    [Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
    [TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IComHost
    {
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(102)]
        void SetTitle([In, MarshalAs(UnmanagedType.BStr)] string text);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(108)]
        void SetSize([In] int width, [In] int height);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(105)]
        void SetVisible([In] int command, [In] bool enable);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(106)]
        void Refresh();

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(104)]
        void Close();

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(113)]
        void Navigate([In, MarshalAs(UnmanagedType.BStr)] string text);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(112)]
        void SetStatusText([In, MarshalAs(UnmanagedType.BStr)] string text);

        /// <summary>
        /// The object arguments are marshaled as VARIANTs. Cancel is passed in and out, so the COM
        /// side can set it and the caller sees the new value after the call.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(250)]
        void Invoke(
            [In, MarshalAs(UnmanagedType.IDispatch)] object source,
            [In, MarshalAs(UnmanagedType.Struct)] ref object url,
            [In, MarshalAs(UnmanagedType.Struct)] ref object flags,
            [In, MarshalAs(UnmanagedType.Struct)] ref object targetFrameName,
            [In, MarshalAs(UnmanagedType.Struct)] ref object postData,
            [In, MarshalAs(UnmanagedType.Struct)] ref object headers,
            [In, Out] ref bool cancel);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(269)]
        void SetMode([In] int mode);
    }

    /// <summary>
    /// The members after Standard are distinct bits, so they can be combined with OR; for example,
    /// Legacy|Strict is 18. The enum has no Flags attribute, so ToString on a combination returns
    /// the number.
    /// </summary>
    internal enum CompatibilityOptions
    {
        Standard = 0,
        Extended = 1,
        Legacy = 2,
        Compact = 4,
        Verbose = 8,
        Strict = 16,
        Relaxed = 32,
        Hidden = 64,
        Sealed = 128,
        Cached = 256
    }

    internal delegate ValidationResult ValidationHandler(ProtectedLicenseContext context, bool reportError, object[] args);

    /// <summary>
    /// Restore fills a dictionary that the caller supplies instead of returning one, so the caller
    /// must create it first. Because the store is an IComponent and IDisposable, it can sit in a
    /// component container and is disposed when no longer needed.
    /// </summary>
    internal interface ILicenseStore : IDisposable, IComponent
    {
        bool Exists(string key);
        void Save(string key, LicenseValuesDictionary values);
        void Restore(string key, LicenseValuesDictionary values);
    }
}
