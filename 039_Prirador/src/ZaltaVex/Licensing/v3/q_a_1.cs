using System;
using System.Collections;
using System.Runtime.InteropServices;

#if LICENSING_COPIES // the runtime's and the licensing helpers' copies: built from 035 and 021 (Prirador.Licensing.Helpers)
namespace ZaltaVex.Licensing.v3
{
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
        /// <summary>
        /// MinExtendableValue and MaxExtendableValue are read-only bounds for ExtendableValue.
        /// GetUseRange reports the same kind of min, max and current triple for a given context.
        /// </summary>
        int MaxExtendableValue { get; }
        int MinExtendableValue { get; }

        bool InitializeFromSerialNumber(LicenseContext context, string serialNumber, int index);
        bool ExtendByCode(LicenseContext context, string code);
        ValidationResult ExtendAtServer(LicenseContext context, bool reportError);
        ExtensionOperation ExtendAtServerAsync(LicenseContext context, bool reportError, EventHandler completedHandler);

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        void UpdateAtServer(LicenseValuesDictionary values, int extensionAmount);

        string GetUseDescription(LicenseContext context);
        void GetUseRange(LicenseContext context, out int min, out int max, out int current);
        int GetCurrentValue();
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

    [Flags]
    internal enum LocationDispositions
    {
        /// <summary>
        /// [Flags] with NotSet at 0, so HasFlag(NotSet) is true for every value. Test for it with
        /// == instead.
        /// </summary>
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

    internal enum MachineProfileEntryType
    {
        FarmID = 10,
        ServerID = 11,
        /// <summary>
        /// TypeMask is 0x0FFFFFFF (the low 28 bits) and PartialFlag is 0x40000000 (bit 30), outside
        /// the mask. So an entry of 1073741834 (PartialFlag | FarmID) masks back to 10, FarmID. New
        /// entry types must stay below 268435456 to survive the mask.
        /// </summary>
        TypeMask = 268435455,
        PartialFlag = 1073741824,
    }

    internal enum MachineType
    {
        Any = 0,
        Desktop = 1,
        Laptop = 2,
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
        NotManaged = 68,
    }

    [Flags]
    internal enum OSEditions
    {
        NotSet = 0,
        Workstation = 1,
        Server = 2,
        TabletPC = 4,
        MediaCenter = 8,
        DomainController = 16,
        /// <summary>
        /// These flags sit at bits 16 and 17, above the role bits 1 to 16 and below Home and
        /// Professional. An edition value can therefore carry a role, a bitness and a tier
        /// together.
        /// </summary>
        ThirtyTwoBit = 131072,
        SixtyFourBit = 65536,
        Home = 1048576,
        Professional = 2097152,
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
        Unknown = 4096,
    }

    [Flags]
    internal enum SaveLocations
    {
        NotSet = 0,
        /// <summary>
        /// [Flags], so both locations can be requested at once (value 3). NotSet (0) names no
        /// location.
        /// </summary>
        OriginalLocation = 1,
        SharedFolder = 2,
    }

    public enum SecureStorageRequirement
    {
        NotRequired = 0,
        RequiredExceptWeb = 1,
        Required = 2,
    }

    [Flags]
    internal enum ServiceTypes
    {
        NotSet = 0,
        NotService = 1,
        WebServer = 2,
        XmlWebService = 4,
        NTService = 8,
        Custom = 16,
        /// <summary>
        /// This composite equals WebServer | XmlWebService (2 | 4). AnyServerOrService below is 2 |
        /// 4 | 8, so it leaves out NotService and Custom. Keep both in step if a service bit is
        /// added or moved.
        /// </summary>
        WebServerOrXmlService = 6,
        AnyServerOrService = 14,
    }

    internal enum ShowFormOption
    {
        Never = 0,
        Always = 1,
        BeforeExpires = 2,
        AfterExpires = 3,
        FirstTimeAndExpires = 4,
    }

    internal enum TimeLimitType
    {
        AtATime = 0,
        Cumulative = 1,
        FromFirstUse = 2,
        SpecificDate = 3,
    }

    internal enum TriBoolValue
    {
        /// <summary>
        /// Default is 2, so default(TriBoolValue) and an unset field read as No, not Default. A
        /// bool cast to this enum gives No or Yes, never Default.
        /// </summary>
        Default = 2,
        Yes = 1,
        No = 0,
    }

    internal enum UseLimitType
    {
        AtATime = 0,
        Cumulative = 1,
    }

    internal enum ValidationResult
    {
        /// <summary>
        /// Valid is 4, not 3, and the enum is not [Flags]. Compare with ==, not by ordering, and an
        /// unset result is Invalid.
        /// </summary>
        Invalid = 0,
        Canceled = 1,
        Retry = 2,
        Valid = 4,
    }

    internal delegate void LicenseChangedEventHandler(object sender, ValidationEventArgs e);

    internal enum ConnectionState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Failed = 3,
    }

    [Flags]
    internal enum LicenseFeatures
    {
        None = 0,
        Basic = 1,
        Reporting = 2,
        Export = 4,
        Import = 8,
        Sync = 16,
        Backup = 32,
        Audit = 64,
        Admin = 128,
    }

    internal interface ILicenseInfo
    {
        Hashtable Properties { get; }
        string Title { get; }
        SecureLicense License { get; }
        string ProductName { get; }
        string ProductCode { get; }
        LicenseValuesDictionary LicenseValues { get; }
        bool IsTrial { get; }
        bool IsActivated { get; }
        string Signature { get; }
        string SubscriptionKey { get; }
        string ContactEmail { get; }
        Version Version { get; }
        string Notes { get; }
        bool IsExpired { get; }
        DateTime ExpirationDate { get; }
    }

    internal interface IMachineProfileReader
    {
        string[] GetProfileEntries(MachineProfileEntryType entryType);
    }

    internal enum MachineProfileField
    {
        NotSet = 0,
        Primary = 1,
        Secondary = 2,
        Tertiary = 3,
        Quaternary = 4,
        Quinary = 5,
        Senary = 6,
    }

    internal delegate void LicenseStatusEventHandler(object sender, StatusEventArgs e);

    internal enum LicenseSourceKind
    {
        Default = 0,
        Local = 1,
        Remote = 2,
    }

    internal enum LicenseCheckMode
    {
        Default = 0,
        Strict = 1,
        Lenient = 2,
    }

    internal delegate void ActivationEventHandler(object sender, SaveEventArgs e);

    internal delegate void ProgressEventHandler(object sender, ErrorEventArgs e);

    internal enum LicenseMode
    {
        Default = 0,
        Trial = 1,
        Full = 2,
    }

    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
    internal interface IBrowserEvents
    {
        [PreserveSig]
        [DispId(102)]
        void StatusTextChange([In, MarshalAs(UnmanagedType.BStr)] string Text);

        [PreserveSig]
        [DispId(108)]
        void ProgressChange([In] int Progress, [In] int ProgressMax);

        [PreserveSig]
        [DispId(105)]
        void CommandStateChange([In] int Command, [In] bool Enable);

        [PreserveSig]
        [DispId(106)]
        void DownloadBegin();

        [PreserveSig]
        [DispId(104)]
        void DownloadComplete();

        [PreserveSig]
        [DispId(113)]
        void TitleChange([In, MarshalAs(UnmanagedType.BStr)] string Text);

        [PreserveSig]
        [DispId(112)]
        void PropertyChange([In, MarshalAs(UnmanagedType.BStr)] string szProperty);

        [PreserveSig]
        [DispId(250)]
        void BeforeNavigate2(
            [In, MarshalAs(UnmanagedType.IDispatch)] object pDisp,
            [In, MarshalAs(UnmanagedType.Struct)] ref object URL,
            [In, MarshalAs(UnmanagedType.Struct)] ref object Flags,
            [In, MarshalAs(UnmanagedType.Struct)] ref object TargetFrameName,
            [In, MarshalAs(UnmanagedType.Struct)] ref object PostData,
            [In, MarshalAs(UnmanagedType.Struct)] ref object Headers,
            [In, Out] ref bool Cancel);

        [PreserveSig]
        [DispId(269)]
        void SetSecureLockIcon([In] int SecureLockIcon);
    }

    [Flags]
    internal enum ServerFlags
    {
        None = 0,
        Primary = 1,
        Secondary = 2,
        Tertiary = 4,
        Quaternary = 8,
        Quinary = 32,
        Senary = 14,
        Septenary = 256,
        Octonary = 14,
    }

    internal enum RequestFlags
    {
        None = 0,
        Primary = 1,
        Secondary = 2,
        Tertiary = 4,
        Quaternary = 8,
        Quinary = 16,
        Senary = 32,
        Septenary = 64,
        Octonary = 128,
        Nonary = 256,
    }

    internal enum ResponseCode
    {
        Ok = 0,
        Warning = 1,
        Expired = 2,
        Revoked = 3,
        Unknown = 4,
        Invalid = 5,
        Blocked = 6,
        ServerError = 524288,
    }

    internal enum ConnectionMode
    {
        Default = 0,
        Online = 2,
        Offline = 4,
        Hybrid = 8,
    }

    internal delegate ValidationResult ExtensionValidationDelegate(LicenseContext LicenseContext, bool reportError, object[] args);

    internal interface ILicenseComponent : IDisposable, System.ComponentModel.IComponent
    {
        bool IsKeyValid(string key);
        void StoreValues(string key, LicenseValuesDictionary values);
        void RemoveValues(string key, LicenseValuesDictionary values);
    }

    internal delegate void MachineEventHandler(object sender, ProgressEventArgs e);
}

namespace Rhino.Licensing
{
    public enum InvalidationType
    {
        CannotGetNewLicense = 0,
        TimeExpired = 1,
    }

    public enum LicenseType
    {
        None = 0,
        Trial = 1,
        Standard = 2,
        Personal = 3,
        Floating = 4,
        Subscription = 5,
    }
}

namespace Prirador.Licensing
{
    internal enum LicenseSource
    {
        None = 0,
        Local = 1,
        Server = 2,
        Cache = 3,
        Fallback = 4,
    }
}

namespace Prirador.Licensing.Helpers
{
    /// <summary>
    /// These are const, so their values are compiled into each use site within the assembly.
    /// Renaming any of these names changes which stored values are found.
    /// </summary>
    public static class Constants
    {
        internal const string LicensedProductsKey = "VIRTOSOFTWARE_LICENSED_PRODUCTS";
        internal const string ProductElement = "Product";
        internal const string TypeElement = "Type";
        internal const string AssemblyElement = "Assembly";
        internal const string ProtectionKey = "<protection-key>";
        internal const string ProtectionSeed = "<protection-seed>";
        internal const string EnterpriseLicenseName = "PriradorSoftwareEnterpriseLicense";
        internal const string EnterpriseUnlockTimeName = "PriradorSoftwareEnterpriseLicenseUnlockTime";
        internal const string ELicenseName = "ELicense";
        internal const string SubscriptionKeyName = "PriradorSubscriptionKey";
        /// <summary>
        /// Only Modulus and Exponent are present, so a key loaded from this can verify signatures
        /// but cannot create them.
        /// </summary>
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}

#endif

namespace Prirador.SharePoint.PivotView
{
    public enum ADPropertyTypeEnum
    {
        String = 0,
        Boolean = 1,
        Date = 2,
        Binary = 3,
    }

    public enum DayPositionEnum
    {
        First = 0,
        Second = 1,
        Third = 2,
        Fourth = 3,
        Last = 4,
    }

    public enum PivotViewMode
    {
        Grid = 0,
        Graph = 1,
    }

    public enum TimerType
    {
        Daily = 0,
        Weekly = 1,
        Monthly = 2,
        OneTime = 3,
    }
}

namespace Prirador.SharePoint.PivotView.DataSources
{
    public enum FacetType
    {
        /// <summary>
        /// Null is 0, so an uninitialised FacetType field reads as Null.
        /// </summary>
        Null = 0,
        String = 1,
        LongString = 2,
        Number = 3,
        DateTime = 4,
        Link = 5,
    }

    public enum SourceType
    {
        SharePointList = 0,
        UserDirectory = 1,
        SQL = 2,
        AD = 3,
    }
}

namespace Prirador.SharePoint.PivotView.Helpers
{
    public enum CacheListItemStatus
    {
        /// <summary>
        /// Invalid is 0, so a status that was never assigned reads as Invalid rather than
        /// NotGenerated.
        /// </summary>
        Invalid = 0,
        NotGenerated = 1,
        Replacement = 2,
        Building = 3,
        Ok = 4,
    }

    public enum TextValueEnum
    {
        Text = 0,
        Value = 1,
    }
}

namespace Prirador.SharePoint.PivotView.ToolParts.ToolPartProperties
{
    public enum ActionTypeEnum
    {
        ActionUrl = 0,
        ActionScript = 1,
    }
}
