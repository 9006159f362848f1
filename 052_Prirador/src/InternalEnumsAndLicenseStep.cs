/// <summary>
/// Gathers small internal int-backed enums and two plain structs. Each enum has a zero member,
/// which is what default(T) and an unassigned field hold. FeatureFlags is the only enum here marked
/// [Flags], so in the others a combined value that matches no member prints as a bare number.
/// </summary>
internal enum ValueKind : int
{
    None = 0,
    First = 1,
    Second = 2,
    Third = 3,
    Fourth = 4,
}

internal enum StateKind : int
{
    Unset = 0,
    Active = 1,
    Paused = 2,
    Closed = 3,
}

/// <summary>
/// StateHolder pairs a StateKind with an untyped Payload. As a struct it is copied on assignment,
/// and default(StateHolder) has State Unset and a null Payload.
/// </summary>
internal struct StateHolder
{
    public StateKind State;
    public object Payload;
}

internal struct Position
{
    public int Row;
    public int Column;
}

internal enum UpdateMode : int
{
    Unset = 0,
    Manual = 1,
    Automatic = 2,
}

internal enum ConnectionState : int
{
    Unset = 0,
    Connected = 1,
    Disconnected = 2,
}

internal enum ServerMode : int
{
    Unset = 0,
    Primary = 1,
    Secondary = 2,
}

internal enum Priority : int
{
    Unset = 0,
    Low = 1,
    High = 2,
}

/// <summary>
/// [Flags] lets members combine with bitwise OR, and ToString on a combination lists member names
/// instead of a number; for example, Read | Admin is 1 + 32 = 33.
/// </summary>
[System.Flags]
internal enum FeatureFlags : int
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
    Admin = 32,
    ReadWriteExecute = 14,
    Extended = 256,
    ReadWrite = 14,
}

/// <summary>
/// AccessFlags values are distinct powers of two from 1 to 256, so they can be OR'ed together.
/// Without [Flags], though, Flag1 | Flag2 (3) prints as "3".
/// </summary>
internal enum AccessFlags : int
{
    None = 0,
    Flag1 = 1,
    Flag2 = 2,
    Flag3 = 4,
    Flag4 = 8,
    Flag5 = 16,
    Flag6 = 32,
    Flag7 = 64,
    Flag8 = 128,
    Flag9 = 256,
}

internal enum ActionCode : int
{
    None = 0,
    Start = 1,
    Stop = 2,
    Restart = 3,
    Pause = 4,
    Resume = 5,
    Reset = 6,
    Force = 524288,
}

/// <summary>
/// LicenseStep runs without gaps from 0 to 110, so each number maps to exactly one name.
/// CheckLicense sits at 51 among the numbered StepN members.
/// </summary>
internal enum LicenseStep : int
{
    None = 0,
    Start = 1,
    Validate = 2,
    Activate = 3,
    Deactivate = 4,
    Step5 = 5,
    Step6 = 6,
    Step7 = 7,
    Step8 = 8,
    Step9 = 9,
    Step10 = 10,
    Step11 = 11,
    Step12 = 12,
    Step13 = 13,
    Step14 = 14,
    Step15 = 15,
    Step16 = 16,
    Step17 = 17,
    Step18 = 18,
    Step19 = 19,
    Step20 = 20,
    Step21 = 21,
    Step22 = 22,
    Step23 = 23,
    Step24 = 24,
    Step25 = 25,
    Step26 = 26,
    Step27 = 27,
    Step28 = 28,
    Step29 = 29,
    Step30 = 30,
    Step31 = 31,
    Step32 = 32,
    Step33 = 33,
    Step34 = 34,
    Step35 = 35,
    Step36 = 36,
    Step37 = 37,
    Step38 = 38,
    Step39 = 39,
    Step40 = 40,
    Step41 = 41,
    Step42 = 42,
    Step43 = 43,
    Step44 = 44,
    Step45 = 45,
    Step46 = 46,
    Step47 = 47,
    Step48 = 48,
    Step49 = 49,
    Step50 = 50,
    CheckLicense = 51,
    Step52 = 52,
    Step53 = 53,
    Step54 = 54,
    Step55 = 55,
    Step56 = 56,
    Step57 = 57,
    Step58 = 58,
    Step59 = 59,
    Step60 = 60,
    Step61 = 61,
    Step62 = 62,
    Step63 = 63,
    Step64 = 64,
    Step65 = 65,
    Step66 = 66,
    Step67 = 67,
    Step68 = 68,
    Step69 = 69,
    // The Kanban handlers' commands, sent by name in the "c" parameter.
    GetBoard = 70,
    GetScrumBoard = 71,
    GetKanbanBoard = 72,
    GetRows = 73,
    GetCard = 74,
    RefreshCard = 75,
    GetTitles = 76,
    GetLinkedTasks = 77,
    GetComments = 78,
    GetItemHistory = 79,
    GetItemFields = 80,
    GetBoardActivity = 81,
    ItemMove = 82,
    Move = 83,
    DeleteTask = 84,
    AddItem = 85,
    SaveRow = 86,
    SetWatchers = 87,
    SetWatchersMulti = 88,
    Refresh = 89,
    GetTotals = 90,
    Upload = 91,
    ZipLog = 92,
    GetList = 93,
    ActionSwitch = 94,
    DeleteAttachment = 95,
    GetAttachments = 96,
    GetUsers = 97,
    SaveConfig = 98,
    SendTestMessage = 99,
    PostDebug = 100,
    SetParent = 101,
    IsSubtask = 102,
    RemoveParent = 103,
    ActionPreview = 104,
    ActionRun = 105,
    CheckSources = 106,
    CreateField = 107,
    GetSPGroups = 108,
    CreateBoard = 109,
    ShowBoardTemplates = 110,
}
