/// <summary>
/// Two modes valued 1 and 2; no member is zero, so a default LoadMode matches neither.
/// </summary>
internal enum LoadMode
{
    First = 1,
    Second
}
