/*
 * Gives typed access to MachineProfileEntry items by forwarding every read, write, search and copy
 * to the List that WithEventsCollection exposes. Both AddRange overloads feed items one at a time
 * through Add, so bulk adds take the same path as single adds.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVex.Licensing.v3 {
    [Serializable()]
    public sealed class MachineProfileEntryCollection :
        WithEventsCollection {

        public MachineProfileEntryCollection() {
        }

        public MachineProfileEntry this[int index] {
            // The "as" cast makes the getter return null, not throw, when the stored element is
            // not a MachineProfileEntry.
            get { return this.List[index] as MachineProfileEntry; }
            set { this.List[index] = value; }
        }

        public int Add(MachineProfileEntry item) {
            return this.List.Add(item);
        }

        public void AddRange(MachineProfileEntry[] items) {
            // A null array is silently ignored rather than treated as an error.
            if (items == null)
                return;
            // If an Add fails partway, the items already added stay in the collection.
            foreach (MachineProfileEntry item in items)
                this.Add(item);
        }

        public void AddRange(MachineProfileEntryCollection items) {
            if (items == null)
                return;
            foreach (MachineProfileEntry item in items)
                this.Add(item);
        }

        public void Insert(int index, MachineProfileEntry item) {
            this.List.Insert(index, item);
        }

        public void Remove(MachineProfileEntry item) {
            this.List.Remove(item);
        }

        public void CopyTo(MachineProfileEntry[] array, int index) {
            this.List.CopyTo(array, index);
        }

        public int IndexOf(MachineProfileEntry item) {
            return this.List.IndexOf(item);
        }

        public bool Contains(MachineProfileEntry item) {
            return this.List.Contains(item);
        }

        protected override void MakeReadOnly(bool isReadOnly) {
            base.MakeReadOnly (isReadOnly);
        }
    }
    
}
