/// <summary>
/// Holds two Node2 references, First and Second, together.
/// </summary>
internal sealed class NodePair
{
    internal Node2 First;
    internal Node2 Second;
}
