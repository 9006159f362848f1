/*
 * Declares the version-3 licensing vocabulary: enums for validation outcomes, code algorithms, OS
 * products and editions, service kinds, time and use limits, network messages and storage
 * locations. It also declares interfaces for committing a change and for limits that can be
 * extended. IExtendableLimit combines purchase and server settings with extension operations that
 * take a LicenseContext. Several enums are [Flags] and define combined members, while others use
 * sparse values.
 */
using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
    internal enum AdminRunRequirement : int
    {
        No = 0,
        ApplicationsAndServices = 1,
        All = 2,
    }

    internal enum CodeAlgorithm : int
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

    internal enum CustomFieldType : int
    {
        Text = 0,
        MultiLine = 1,
        Checkbox = 2,
        Header = 4,
        Password = 5,
        Custom = 16,
    }

    public enum DeactivationPhase : int
    {
        CheckPermission = 0,
        Commit = 1,
    }

    internal enum EdgeScaling : int
    {
        Stretch = 0,
        Tile = 1,
    }

    /// <summary>
    /// Derived is -1, the only negative value in these enums, so it sorts below NotSet when
    /// severities are compared numerically.
    /// </summary>
    [Serializable]
    internal enum ErrorSeverity : int
    {
        NotSet = 0,
        Low = 1,
        Normal = 2,
        High = 3,
        Derived = -1,
    }

    internal interface IChange
    {
        void Commit();
    }

    /// <summary>
    /// Because it inherits IPurchaseLimit and IServerLimit, an implementer must also supply
    /// PurchaseUrl, Servers and ServerRetries. MaxExtendableValue and MinExtendableValue are
    /// read-only, while ExtendableValue can be set.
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

        bool TryExtend(LicenseContext context, string serverUrl, int amount);

        bool TryExtendByCode(LicenseContext context, string code);

        ValidationResult ValidateExtension(LicenseContext context, bool silent);

        AsyncValidation ValidateExtensionAsync(LicenseContext context, bool silent, EventHandler completed);

        /// <summary>
        /// Marks ApplyExtension as an advanced member that editors may hide from completion lists;
        /// it can still be called normally.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        void ApplyExtension(LicenseValuesDictionary values, int amount);

        string GetExtensionCode(LicenseContext context);

        /// <summary>
        /// Returns current, minimum and maximum through out parameters, so the caller gets all
        /// three in one call.
        /// </summary>
        void GetExtensionDetails(LicenseContext context, out int current, out int minimum, out int maximum);

        int GetExtensionCount();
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

    /// <summary>
    /// LocationDispositions members can be combined; for example, FileSystem | Shared is 5.
    /// </summary>
    [Flags]
    internal enum LocationDispositions : int
    {
        NotSet = 0,
        FileSystem = 1,
        Embedded = 2,
        Shared = 4,
    }

    internal enum LocationState : int
    {
        Unknown = 0,
        Altered = 1,
        Unaltered = 2,
    }

    /// <summary>
    /// TypeMask is 2^28 - 1 and PartialFlag is 2^30, outside that mask. ANDing with TypeMask
    /// therefore drops PartialFlag: (ServerID | PartialFlag) &amp; TypeMask yields 11.
    /// </summary>
    internal enum MachineProfileEntryType : int
    {
        FarmID = 10,
        ServerID = 11,
        TypeMask = 268435455,
        PartialFlag = 1073741824,
    }

    internal enum MachineType : int
    {
        Any = 0,
        Desktop = 1,
        Laptop = 2,
    }

    internal enum NetworkMessageCommand : int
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

    /// <summary>
    /// ThirtyTwoBit is 2^17 and SixtyFourBit is 2^16. Each is a single bit, so either can be OR'ed
    /// with Workstation or Server.
    /// </summary>
    [Flags]
    internal enum OSEditions : int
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

    internal enum OSProduct : int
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
    internal enum SaveLocations : int
    {
        NotSet = 0,
        OriginalLocation = 1,
        SharedFolder = 2,
    }

    public enum SecureStorageRequirement : int
    {
        NotRequired = 0,
        RequiredExceptWeb = 1,
        Required = 2,
    }

    /// <summary>
    /// The combined members are ORs of single bits: WebServerOrXmlService is 6 (2 | 4), and
    /// AnyServerOrService is 14 (2 | 4 | 8), which leaves out NotService and Custom.
    /// </summary>
    [Flags]
    internal enum ServiceTypes : int
    {
        NotSet = 0,
        NotService = 1,
        WebServer = 2,
        XmlWebService = 4,
        NTService = 8,
        Custom = 16,
        WebServerOrXmlService = 6,
        AnyServerOrService = 14,
    }

    internal enum ShowFormOption : int
    {
        Never = 0,
        Always = 1,
        BeforeExpires = 2,
        AfterExpires = 3,
        FirstTimeAndExpires = 4,
    }

    internal enum TimeLimitType : int
    {
        AtATime = 0,
        Cumulative = 1,
        FromFirstUse = 2,
        SpecificDate = 3,
    }

    /// <summary>
    /// Default is declared first but has the value 2, so default(TriBoolValue) and an unset field
    /// are No (0), not Default.
    /// </summary>
    internal enum TriBoolValue : int
    {
        Default = 2,
        Yes = 1,
        No = 0,
    }

    internal enum UseLimitType : int
    {
        AtATime = 0,
        Cumulative = 1,
    }

    /// <summary>
    /// Invalid is 0, so a default or uninitialised ValidationResult reads as Invalid; Valid is 4.
    /// </summary>
    internal enum ValidationResult : int
    {
        Invalid = 0,
        Canceled = 1,
        Retry = 2,
        Valid = 4,
    }
}
