/// <summary>
/// Five levels numbered 0 to 4 in order.
/// </summary>
internal enum Level
{
    Level0,
    Level1,
    Level2,
    Level3,
    Level4 = 4
}
