/// <summary>
/// Holds the two decoding trees a compressed block uses: one for literal and length symbols, one
/// for distance symbols.
/// </summary>
internal sealed class HuffmanTrees
{
    internal HuffmanNode Literal;
    internal HuffmanNode Distance;
}
