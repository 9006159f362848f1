/// <summary>
/// Pairs two ints; the decoder stores each symbol's code length in Value.
/// </summary>
internal struct CodeEntry
{
    public int Code;

    public int Value;
}
