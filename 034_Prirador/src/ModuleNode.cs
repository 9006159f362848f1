/// <summary>
/// Extends ConfigNode with a second bit field, Flags2, whose bits 0x10, 0x20, 0x40 and 0x80 back
/// IsVisible, IsDeleted, IsReadOnly and IsExpanded. The new IsReadOnly hides the base one, so it
/// reads Flags2 while ConfigNode's version still reads bit 0x02 of Flags. DynamicMethodCache uses
/// IsVisible to pre-bind the invoker's delegate and IsExpanded to decide whether the invoker is
/// cached. Depth starts at 8.
/// </summary>
internal sealed class ModuleNode : ConfigNode
{
    public int Flags2;
    public ChildNode[] ChildNodes2;
    public ChildNodeEntry[] ChildEntries;
    public int Depth;
    public long Timestamp;
    public object Tag;
    internal NodeOwner Owner;

    public bool IsDeleted
    {
        get { return (Flags2 & 0x20) == 0x20; }
        set
        {
            if (value)
                Flags2 |= 0x20;
            else
                Flags2 &= ~0x20;
        }
    }
    public new bool IsReadOnly
    {
        get { return (Flags2 & 0x40) == 0x40; }
        set
        {
            if (value)
                Flags2 |= 0x40;
            else
                Flags2 &= ~0x40;
        }
    }
    public bool IsVisible
    {
        get { return (Flags2 & 0x10) == 0x10; }
        set
        {
            if (value)
                Flags2 |= 0x10;
            else
                Flags2 &= ~0x10;
        }
    }
    public bool IsExpanded
    {
        get { return (Flags2 & 0x80) == 0x80; }
        set
        {
            if (value)
                Flags2 |= 0x80;
            else
                Flags2 &= ~0x80;
        }
    }

    public ModuleNode(string name) : base(name)
    {
        Depth = 8;
    }
}
