/// <summary>
/// Small enums for access bits, load progress and value kinds, plus a struct pairing a ValueKind
/// with an object payload.
/// </summary>
internal enum AccessFlags
{
    None,
    Read,
    Write,
    Execute = 4
}

internal enum LoadState
{
    Idle,
    Loading,
    Loaded,
    Failed,
    Closed
}

internal enum ValueKind
{
    Null,
    Integer,
    Text,
    Binary
}

internal struct TaggedValue
{
    public ValueKind Kind;

    public object Payload;
}
