/// <summary>
/// Pairs the literal/length tree with the distance tree that Inflater walks for each compressed
/// block.
/// </summary>
internal sealed class CodeTable
{
    internal TreeNode Literals;
    internal TreeNode Distances;
}
