/// <summary>
/// Access kinds with power-of-two values, so they combine bitwise; None is zero.
/// </summary>
internal enum Access
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4
}
