/*
 * A provider contract that returns the string entries for one MachineProfileEntryType, three small
 * stage and mode enums, a state-change delegate, and ProtectionOptions.
 */
namespace ZaltaVex.Licensing.v3
{
    internal interface IProfileEntryProvider
    {
        string[] GetEntries( MachineProfileEntryType entryType );
    }

    internal enum LoadStage
    {
        Idle = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3
    }

    internal enum SaveMode
    {
        None = 0,
        Primary = 1,
        Secondary = 2
    }

    internal enum CacheMode
    {
        Default = 0,
        Custom = 1,
        Fallback = 2
    }

    internal delegate void StateChangedHandler( object sender, StateArgs e );

    /// <summary>
    /// Values 2, 4 and 8 are separate bits, so OR gives combinations such as Encrypted | Signed =
    /// 10. Without a Flags attribute, ToString prints such a combination as its number.
    /// </summary>
    internal enum ProtectionOptions
    {
        None = 0,
        Encrypted = 0x2,
        Hashed = 0x4,
        Signed = 0x8
    }
}
