/// <summary>
/// Carries a flag and a 16-bit code, with Next and Previous links.
/// </summary>
internal sealed class Node2
{
    internal bool Flag;
    internal ushort Code;
    internal Node2 Next;
    internal Node2 Previous;
}
