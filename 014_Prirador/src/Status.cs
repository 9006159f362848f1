/// <summary>
/// Lifecycle states 0 to 3, with Unknown as the zero default.
/// </summary>
internal enum Status
{
    Unknown = 0,
    Pending = 1,
    Active = 2,
    Closed = 3
}
