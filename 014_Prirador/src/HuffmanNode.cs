/// <summary>
/// Decoding tree node: an inner node branches on one bit, Right for 1 and Left for 0, and a leaf
/// holds the decoded Symbol.
/// </summary>
internal sealed class HuffmanNode
{
    internal bool IsLeaf;
    internal ushort Symbol;
    internal HuffmanNode Left;
    internal HuffmanNode Right;
}
