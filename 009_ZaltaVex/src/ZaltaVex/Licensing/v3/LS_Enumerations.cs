/*
 * Enumerations for the licensing layer: machine profile entry types, feature tiers, machine and OS
 * kinds, use and time limit modes, a three-way boolean, network message commands, service kinds,
 * form display rules, save locations, validation outcomes and secure storage requirements.
 */
using System;
using System.Security;
using System.Security.Policy;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
    internal enum MachineProfileEntryType
    {
        FarmID = 10,
        ServerID = 11,
        /// <summary>
        /// TypeMask keeps the low 28 bits and PartialFlag is bit 30, so FarmID | PartialFlag is
        /// 1073741834, and masking that with TypeMask gives back 10.
        /// </summary>
        TypeMask = 268435455,
        PartialFlag = 1073741824
    }

    internal enum LicenseFeature2
    {
        None = 0,
        Basic = 1,
        Standard = 2,
        Advanced = 3,
        Premium = 4,
        Enterprise = 5,
        Ultimate = 6,
        /// <summary>
        /// Unlimited is 524288, bit 19, far above the 0 to 6 tiers, so any comparison by size puts
        /// it past Ultimate.
        /// </summary>
        Unlimited = 524288
    }
    internal enum MachineType
    {
        Any = 0,
        Desktop = 1,
        Laptop = 2
    }
    /// <summary>
    /// Each edition is one bit, so editions combine; the bitness values 65536 and 131072 and the
    /// Home and Professional values 1048576 and 2097152 sit well above the low edition bits.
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
    /// <summary>
    /// Values do not follow declared order: WindowsCE at 16 is lower than Windows32s at 48, so
    /// sorting by value differs from the listing.
    /// </summary>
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
    internal enum UseLimitType
    {
        AtATime = 0,
        Cumulative = 1
    }
    internal enum TimeLimitType
    {
        AtATime = 0,
        Cumulative = 1,
        FromFirstUse = 2,
        SpecificDate = 3
    }
    /// <summary>
    /// No is 0, so default(TriBoolValue) is No rather than Default, which is 2.
    /// </summary>
    internal enum TriBoolValue
    {
        Default = 2,
        Yes = 1,
        No = 0
    }
    /// <summary>
    /// Values are not contiguous, so casting an integer such as 2 gives an unnamed command.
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
        NotManaged = 68
    }
    /// <summary>
    /// WebServerOrXmlService is 2 | 4 = 6 and AnyServerOrService is 2 | 4 | 8 = 14; neither
    /// includes NotService or Custom.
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
    /// <summary>
    /// OriginalLocation | SharedFolder is 3, meaning both locations.
    /// </summary>
    [Flags]
    internal enum SaveLocations
    {
        NotSet = 0,
        OriginalLocation = 1,
        SharedFolder = 2
    }

    /// <summary>
    /// Valid is 4 rather than 3, and Invalid is the zero default.
    /// </summary>
    internal enum ValidationResult
    {
        Invalid = 0,
        Canceled = 1,
        Retry = 2,
        Valid = 4
    }

    /// <summary>
    /// The only public enum here; NotRequired is its zero default.
    /// </summary>
    public enum SecureStorageRequirement
    {
        NotRequired = 0,
        RequiredExceptWeb = 1,
        Required = 2
    }

}
