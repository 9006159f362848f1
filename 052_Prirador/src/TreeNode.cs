/// <summary>
/// Node of a bit-decoding tree: a leaf when HasValue is set, holding its symbol in Value; otherwise
/// a 0 bit leads Left and a 1 bit leads Right.
/// </summary>
internal sealed class TreeNode
{
    internal bool HasValue;
    internal ushort Value;
    internal TreeNode Left;
    internal TreeNode Right;
}
