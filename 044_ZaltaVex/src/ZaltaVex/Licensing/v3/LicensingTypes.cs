/*
 * Licensing types shared across the library: option and result enums, event and async-validation
 * delegates, and the interfaces that limits, custom forms, custom URI protocols and server
 * requests implement. The file holds declarations only, with no behaviour. Several enums are
 * marked Flags so their values can be combined bitwise. DWebBrowserEvents2 maps the browser
 * control's COM event interface so managed code can receive those events.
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
    /// No is 0, so an unset field of this type defaults to No.
    /// </summary>
    internal enum AdminRunRequirement
    {
        No = 0,
        ApplicationsAndServices = 1,
        All = 2,
    }

    /// <summary>
    /// The args array is untyped, so its count and element types must agree between the caller and
    /// the method it calls.
    /// </summary>
    internal delegate ValidationResult AsyncValidationMethod(SecureLicenseContext context, bool reportError, object[] args);

    internal delegate void ChangeEventHandler(object sender, ChangeEventArgs e);

    /// <summary>
    /// NotSet is 0, the value of an unassigned field of this type.
    /// </summary>
    internal enum CodeAlgorithm
    {
        NotSet = 0,
        Custom1 = 1,
        Custom2 = 2,
        Custom3 = 3,
        Custom4 = 4,
        SerialNumber = 5,
        ActivationCode = 6,
        Simple = 7,
        Basic = 8,
        Advanced = 9,
    }

    internal delegate void CollectionEventHandler(object sender, CollectionEventArgs e);

    /// <summary>
    /// The values skip 3 and 6 to 15. Casting an unlisted integer yields an unnamed value for which
    /// Enum.IsDefined returns false.
    /// </summary>
    internal enum CustomFieldType
    {
        Text = 0,
        MultiLine = 1,
        Checkbox = 2,
        Header = 4,
        Password = 5,
        Custom = 16,
    }

    /// <summary>
    /// ComImport with this Guid binds to an existing COM interface. Because it is dispatch-only,
    /// calls arrive by DispId, so each DispId must match the source interface; the order of the
    /// methods does not matter.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
    [TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
    internal interface DWebBrowserEvents2
    {
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(102)]
        void StatusTextChange([In] [MarshalAs(UnmanagedType.BStr)] string Text);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(108)]
        void ProgressChange([In] int Progress, [In] int ProgressMax);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(105)]
        void CommandStateChange([In] int Command, [In] bool Enable);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(106)]
        void DownloadBegin();

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(104)]
        void DownloadComplete();

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(113)]
        void TitleChange([In] [MarshalAs(UnmanagedType.BStr)] string Text);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(112)]
        void PropertyChange([In] [MarshalAs(UnmanagedType.BStr)] string szProperty);

        /// <summary>
        /// The ref object parameters are marshalled as VARIANTs. Cancel is in and out, so a value
        /// the handler writes goes back to the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(250)]
        void BeforeNavigate2(
            [In] [MarshalAs(UnmanagedType.IDispatch)] object pDisp,
            [In] [MarshalAs(UnmanagedType.Struct)] ref object URL,
            [In] [MarshalAs(UnmanagedType.Struct)] ref object Flags,
            [In] [MarshalAs(UnmanagedType.Struct)] ref object TargetFrameName,
            [In] [MarshalAs(UnmanagedType.Struct)] ref object PostData,
            [In] [MarshalAs(UnmanagedType.Struct)] ref object Headers,
            [In] [Out] ref bool Cancel);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(269)]
        void SetSecureLockIcon([In] int SecureLockIcon);
    }

    /// <summary>
    /// Unlike the rest of this file, this enum is public. CheckPermission is 0 and Commit is 1.
    /// </summary>
    public enum DeactivationPhase
    {
        CheckPermission = 0,
        Commit = 1,
    }

    internal enum EdgeScaling
    {
        Stretch = 0,
        Tile = 1,
    }

    /// <summary>
    /// Derived is -1, outside the 0 to 3 range of the other values, so a check for values of at
    /// least Low excludes it.
    /// </summary>
    [Serializable]
    internal enum ErrorSeverity
    {
        NotSet = 0,
        Low = 1,
        Normal = 2,
        High = 3,
        Derived = -1,
    }

    /// <summary>
    /// DontReshowPanel is 524288, a single bit far above 0 to 6. Success combined with it gives
    /// 524289, and clearing that bit gives back Success.
    /// </summary>
    internal enum FormResult
    {
        Unknown = 0,
        Success = 1,
        Failure = 2,
        Incomplete = 3,
        NotShown = 4,
        Retry = 5,
        Closed = 6,
        DontReshowPanel = 524288,
    }

    internal enum GradientStyle
    {
        Linear = 0,
        Reflected = 1,
        Radial = 2,
    }

    internal enum HtmlLocation
    {
        Top = 0,
        Bottom = 1,
        Inline = 2,
    }

    /// <summary>
    /// Implementers raise Changed through the ChangeEventHandler delegate declared above.
    /// </summary>
    internal interface IChange
    {
        event ChangeEventHandler Changed;
        void MakeReadOnly();
    }

    internal interface ICustomForm
    {
        FormResult Show(SecureLicenseContext context, Limit limit, string pageId);
    }

    /// <summary>
    /// AddValues and InitializeFields both take a prefix and a LicenseValuesDictionary;
    /// ValidateField takes one field name.
    /// </summary>
    internal interface ICustomFormControl : IComponent, IDisposable
    {
        bool ValidateField(string field);
        void AddValues(string prefix, LicenseValuesDictionary values);
        void InitializeFields(string prefix, LicenseValuesDictionary values);
    }

    /// <summary>
    /// Scheme names the URI scheme the protocol serves. CanProcessUri and GetResourceStream both
    /// take a Uri.
    /// </summary>
    internal interface ICustomProtocol
    {
        bool Navigate { get; }
        string Scheme { get; }
        bool CanProcessUri(Uri uri);
        Stream GetResourceStream(Uri uri);
    }

    /// <summary>
    /// Through its base interfaces, an implementer must also supply PurchaseUrl, Servers and
    /// ServerRetries.
    /// </summary>
    internal interface IExtendableLimit : IPurchaseLimit, IServerLimit
    {
        bool CanExtendByCode { get; }
        SecureLicense License { get; }
        bool CanExtend { get; set; }
        bool UseExtensionForm { get; set; }
        string CodeMask { get; set; }
        CodeAlgorithm CodeAlgorithm { get; set; }
        bool IsSubscription { get; set; }
        bool AutoExtend { get; set; }
        int ExtensionAmount { get; set; }
        int ExtendableValue { get; set; }
        int MaxExtendableValue { get; }
        int MinExtendableValue { get; }
        bool InitializeFromSerialNumber(SecureLicenseContext context, string serialNumber, int index);
        bool ExtendByCode(SecureLicenseContext context, string code);
        ValidationResult ExtendAtServer(SecureLicenseContext context, bool reportError);
        AsyncValidationRequest ExtendAtServerAsync(SecureLicenseContext context, bool reportError, EventHandler completedHandler);
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        void UpdateAtServer(LicenseValuesDictionary values, int extensionAmount);
        string GetUseDescription(SecureLicenseContext context);
        /// <summary>
        /// Returns the minimum, maximum and current use values through out parameters instead of a
        /// return value.
        /// </summary>
        void GetUseRange(SecureLicenseContext context, out int min, out int max, out int current);
        int GetCurrentValue();
    }

    internal interface IMachineProfileEntryMaker
    {
        string[] GetHardwareHash(MachineProfileEntryType type);
    }

    internal interface IPurchaseLimit
    {
        string PurchaseUrl { get; set; }
    }

    internal interface IServerLimit
    {
        UriCollection Servers { get; }
        int ServerRetries { get; set; }
    }

    internal interface IServerRequestContext
    {
        Hashtable State { get; }
        string Command { get; }
        SecureLicense License { get; }
        string SerialNumber { get; }
        string MachineProfileHash { get; }
        LicenseValuesDictionary Properties { get; }
        bool IsClientServiceRequest { get; }
        bool IsClientWebRequest { get; }
        string LicensedType { get; }
        string LicensedAssembly { get; }
        string LicensedAssemblyName { get; }
        Version LicensedAssemblyVersion { get; }
        string LicensedAssemblyFileVersion { get; }
        bool DeveloperMode { get; }
        DateTime CurrentDateAndTime { get; }
    }

    internal interface ISuperFormLimit
    {
        string CustomForm { get; set; }
        bool FormShown { get; }
        SuperFormPanel CreatePanel(string pageId, SecureLicenseContext context);
    }

    internal delegate void LicenseEventHandler(object sender, LicenseEventArgs e);

    internal enum LicenseSaveType
    {
        Normal = 0,
        Signing = 1,
        SignatureCheck = 2,
    }

    /// <summary>
    /// Values can be combined, for example FileSystem with Shared gives 5. NotSet, 0, means no
    /// disposition.
    /// </summary>
    [Flags]
    internal enum LocationDispositions
    {
        NotSet = 0,
        FileSystem = 1,
        Embedded = 2,
        Shared = 4,
    }

    internal enum LocationState
    {
        Unknown = 0,
        Altered = 1,
        Unaltered = 2,
    }

    /// <summary>
    /// TypeMask, 268435455, covers the low 28 bits. PartialFlag, 1073741824, is bit 30, outside
    /// that mask. For example, Cpu with PartialFlag is 1073741825, and masking with TypeMask gives
    /// 1, which is Cpu.
    /// </summary>
    internal enum MachineProfileEntryType
    {
        NotSet = 0,
        Cpu = 1,
        Memory = 2,
        MACAddress = 3,
        SystemDrive = 4,
        CDRom = 5,
        VideoCard = 6,
        Scsi = 7,
        Ide = 8,
        Motherboard = 9,
        Custom1 = 100,
        Custom2 = 101,
        Custom3 = 102,
        Custom4 = 103,
        TypeMask = 268435455,
        PartialFlag = 1073741824,
    }

    internal enum MachineType
    {
        Any = 0,
        Desktop = 1,
        Laptop = 2,
    }

    /// <summary>
    /// SupportButtons is 14, which equals CopyButton, PrintButton and EmailButton combined (2 + 4 +
    /// 8). Default has the same value.
    /// </summary>
    [Flags]
    internal enum MessageBoxExOptions
    {
        None = 0,
        AllowRememberChoice = 1,
        CopyButton = 2,
        PrintButton = 4,
        EmailButton = 8,
        DontUseHistory = 32,
        SupportButtons = 14,
        ScrollableMessage = 256,
        Default = 14,
    }

    /// <summary>
    /// The values are not contiguous, so an unlisted number cast to this type has no name.
    /// </summary>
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
        NotManaged = 68,
    }

    internal delegate void NetworkMessageEventHandler(object sender, NetworkMessageEventArgs e);

    /// <summary>
    /// Failed is 0, so an unassigned result reads as Failed.
    /// </summary>
    internal enum NetworkMessageResult
    {
        Failed = 0,
        Success = 1,
        Timeout = 2,
        NoServer = 3,
        EncryptionError = 4,
        CommunicationError = 5,
        Reconnect = 6,
    }

    /// <summary>
    /// Each named value is one bit. SixtyFourBit, 65536, sits below ThirtyTwoBit, 131072. For
    /// example, Server with SixtyFourBit gives 65538.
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
        Professional = 2097152,
    }
}
