/*
 * Keeps MachineProfileEntry items in the list inherited from WithEventsCollection, with typed
 * wrappers that pass straight through to InnerList. Both bulk-add methods feed each element to
 * AddEntry in enumeration order, so the added entries keep their source order.
 */
using System;
using System.Runtime.CompilerServices;

namespace ZaltaVex.Licensing.v3
{
 [Serializable]

 internal sealed class MachineProfileEntryCollection : WithEventsCollection
 {

  public MachineProfileEntryCollection()

  {

  }

  [IndexerName("Item")]

  public MachineProfileEntry this[int index]
  {

   // The as cast gives null instead of throwing when the slot holds an object that is not a
   // MachineProfileEntry.
   get { return InnerList[index] as MachineProfileEntry; }

   set { InnerList[index] = value; }

  }

  public int AddEntry(MachineProfileEntry value)
  {

   // Returns the position InnerList reports for the new entry, which is the index of the appended
   // slot.
   return InnerList.Add(value);

  }

  public void AddEntries(MachineProfileEntry[] range)
  {

   // A null array adds nothing and raises no error; AddCollection treats a null collection the
   // same way.
   if (range == null) return;

   foreach (MachineProfileEntry i in range) this.AddEntry(i);

  }

  public void AddCollection(MachineProfileEntryCollection range)
  {

   if (range == null) return;

   foreach (MachineProfileEntry i in range) this.AddEntry(i);

  }

  public void InsertEntry(int index, MachineProfileEntry value)
  {

   InnerList.Insert(index, value);

  }

  public void RemoveEntry(MachineProfileEntry value)
  {

   InnerList.Remove(value);

  }

  public void CopyEntriesTo(MachineProfileEntry[] array, int index)
  {

   InnerList.CopyTo(array, index);

  }

  public int IndexOfEntry(MachineProfileEntry value)
  {

   return InnerList.IndexOf(value);

  }

  public bool ContainsEntry(MachineProfileEntry value)
  {

   return InnerList.Contains(value);

  }

  protected override void MakeReadOnly(bool isReadOnly)
  {

   base.MakeReadOnly(isReadOnly);

  }

 }

}
