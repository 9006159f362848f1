/*
 * Holds a node's child arrays, its parent link and a Flags bit field. IsEnabled maps to bit 0x01
 * and IsReadOnly to bit 0x02, and each setter changes only its own bit.
 */
using System;

internal class ConfigNode : BaseNode
{
    public int Flags;
    public ChildNode[] ChildNodes;
    public ChildNode[] SecondaryNodes;
    public ChildNode Parent;

    public bool IsEnabled
    {
        get { return (Flags & 0x01) == 1; }
        set
        {
            if (value)
                Flags |= 0x01;
            else
                Flags &= ~0x01;
        }
    }
    public bool IsReadOnly
    {
        get { return (Flags & 0x02) == 2; }
        set
        {
            if (value)
                Flags |= 0x02;
            else
                Flags &= ~0x02;
        }
    }

    public ConfigNode(string a) : base(a) { }
}
