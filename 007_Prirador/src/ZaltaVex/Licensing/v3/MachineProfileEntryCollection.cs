/*
 * A typed wrapper that exposes the base collection's inner store, dsd, as a list of
 * MachineProfileEntry items. Each member forwards to dsd, and the bulk adds pass each element
 * through AddEntry one by one.
 */
using System;
using System.Runtime.CompilerServices;

namespace ZaltaVex.Licensing.v3
{
[Serializable()]
internal sealed class MachineProfileEntryCollection : WithEventsCollection
{
public MachineProfileEntryCollection() : base()
{
}

[IndexerName("dtd")]
public MachineProfileEntry this[int index]
{
    get
    {
        // Uses as rather than a cast, so an item in dsd that is not a MachineProfileEntry reads
        // back as null instead of throwing.
        return (dsd[index] as MachineProfileEntry);
    }
    set
    {
        dsd[index] = value;
    }
}


public int AddEntry(MachineProfileEntry c)
{
    return dsd.Add(c);
}
public void AddRange(MachineProfileEntry[] c)
{
    // A null array is ignored rather than rejected, but null elements inside it are still added.
    if (c is null)
    {
        return;
    }
    foreach (MachineProfileEntry e in c)
    {
        AddEntry(e);
    }
}
public void AddCollection(MachineProfileEntryCollection c)
{
    if (c is null)
    {
        // As in AddRange, a null source collection is a silent no-op.
        return;
    }
    foreach (MachineProfileEntry e in c)
    {
        AddEntry(e);
    }
}
public void InsertEntry(int c, MachineProfileEntry e)
{
    dsd.Insert(c, e);
}
public void RemoveEntry(MachineProfileEntry c)
{
    dsd.Remove(c);
}
public void CopyEntriesTo(MachineProfileEntry[] c, int e)
{
    dsd.CopyTo(c, e);
}
public int IndexOfEntry(MachineProfileEntry c)
{
    return dsd.IndexOf(c);
}
public bool ContainsEntry(MachineProfileEntry c)
{
    return dsd.Contains(c);
}

/// <summary>
/// Only forwards to the base, adding no behavior of its own.
/// </summary>
protected override void MakeReadOnly(bool isReadOnly)
{
    base.MakeReadOnly(isReadOnly);
}
}
}
