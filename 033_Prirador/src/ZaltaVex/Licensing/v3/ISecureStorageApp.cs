/*
 * Shared enums for the licensing code, plus IChange, which pairs a Changed event with a Notify
 * method. LocationDispositions, OSEditions, SaveLocations and ServiceTypes are Flags sets whose
 * members combine with bitwise OR, while the others name single choices. Only
 * SecureStorageRequirement is public; everything else is internal to the assembly.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
    [Serializable]
    internal enum ErrorSeverity
    {
        NotSet = 0,
        Low = 1,
        Normal = 2,
        High = 3,
        /// <summary>
        /// Derived is -1, outside the 0 to 3 scale, so numeric comparisons rank it below NotSet.
        /// </summary>
        Derived = -1,
    }

    internal interface IChange
    {
        event ChangedEventHandler Changed;
        void Notify();
    }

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
    /// TypeMask covers the low 28 bits and PartialFlag is bit 30, so an entry type can carry the
    /// flag and still be recovered by masking: FarmID | PartialFlag is 0x4000000A, and 0x4000000A
    /// &amp; TypeMask is 10, which is FarmID.
    /// </summary>
    internal enum MachineProfileEntryType
    {
        FarmID = 10,
        ServerID = 11,
        TypeMask = 0xfffffff,
        PartialFlag = 0x40000000,
    }


    internal enum MachineType
    {
        Any,
        Desktop,
        Laptop
    }

    /// <summary>
    /// Values are sparse: 2, 5 and 6 are unnamed, and the block from 0x40 to 0x44 starts at 64.
    /// Casting an arbitrary integer to this type can therefore give an undefined member, which
    /// Enum.IsDefined detects.
    /// </summary>
    internal enum NetworkMessageCommand
    {
        NotSet = 0,
        Locate = 1,
        InUse = 3,
        RequestUse = 4,
        ReleaseUse = 7,
        ReleaseConfirm = 8,
        Welcome = 0x40,
        Denied = 0x41,
        Allowed = 0x42,
        Reconnect = 0x43,
        NotManaged = 0x44
    }

    /// <summary>
    /// ThirtyTwoBit is 0x20000 and SixtyFourBit is 0x10000, each a single bit, so both can be set
    /// together; test them with a mask rather than with equality.
    /// </summary>
    [Flags]
    internal enum OSEditions
    {
        NotSet = 0,
        Workstation = 1,
        Server = 2,
        TabletPC = 4,
        MediaCenter = 8,
        DomainController = 0x10,
        ThirtyTwoBit = 0x20000,
        SixtyFourBit = 0x10000,
        Home = 0x100000,
        Professional = 0x200000
    }

    internal enum OSProduct
    {
        NotSet = 0,
        Windows32s = 0x30,
        Windows9x = 0x40,
        WindowsNT = 0x41,
        /// <summary>
        /// Written in decimal: 80 is 0x50, which places it between WindowsNT (0x41) and WindowsXP
        /// (0x51), unlike the hex values around it.
        /// </summary>
        Windows2000 = 80,
        WindowsXP = 0x51,
        Windows2003 = 0x52,
        WindowsVista = 0x60,
        WindowsCE = 0x10,
        Unknown = 0x1000
    }

    
    [Flags]
    internal enum SaveLocations
    {
        NotSet = 0,
        OriginalLocation = 1,
        SharedFolder = 2,
    }

    public enum SecureStorageRequirement
    {
        NotRequired = 0,
        RequiredExceptWeb = 1,
        Required = 2
    }

    /// <summary>
    /// WebServerOrXmlService is 6, that is WebServer (2) | XmlWebService (4). AnyServerOrService is
    /// 14, adding NTService (8). Neither includes NotService or Custom, so test with (value &amp;
    /// AnyServerOrService) != 0 rather than equality.
    /// </summary>
    [Flags]
    internal enum ServiceTypes
    {
        NotSet = 0,
        NotService = 1,
        WebServer = 2,
        XmlWebService = 4,
        NTService = 8,
        Custom = 0x10,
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
        AtATime,
        Cumulative,
        FromFirstUse,
        SpecificDate
    }

    /// <summary>
    /// Default is 2, not 0, so default(TriBoolValue) and an unassigned field read as No, not
    /// Default.
    /// </summary>
    internal enum TriBoolValue
    {
        Default = 2,
        Yes = 1,
        No = 0
    }

    
    internal enum UseLimitType
    {
        AtATime,
        Cumulative,
    }

    
    /// <summary>
    /// Valid is 4 and 3 is unnamed; an unassigned ValidationResult field is Invalid (0).
    /// </summary>
    internal enum ValidationResult
    {
        Invalid = 0,
        Canceled = 1,
        Retry = 2,
        Valid = 4
    }

    internal enum WindowState
    {
        Hide = 0,
        Show = 1,
        Minimize = 2
    }
}
