/*
 * Holds IPRange objects in a typed list and, through the change hook, stamps each added range with
 * this collection as its owner and clears the owner on removal, refusing any range that already
 * has an owner.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.ComponentModel;
	
	[Serializable()]
	internal sealed class IPRangeCollection : WithEventsCollection
	{
		public IPRangeCollection() {}
		
		public IPRange this[int index]
		{
			// The as cast yields null instead of throwing when the stored element is not an
			// IPRange.
			get { return (this.List[index] as IPRange); }
			set { this.List[index] = value; }
		}
		
		protected override void OnChanged(CollectionEventArgs e)
		{
			IPRange range = (e.Element as IPRange);
			if(e.Action == CollectionChangeAction.Add)
			{
				// A range can belong to only one collection.
				if(range._collection != null)
					throw new NotSupportedException();
				else
					range._collection = this;
			}
			else if(e.Action == CollectionChangeAction.Remove)
			{
				// Clearing the owner lets the removed range be added to a collection again.
				range._collection = null;
			}
			base.OnChanged(e);
		}

		public void Add(IPRange range) {this.List.Add(range);}
		
		public void Insert(int index, IPRange range) {this.List.Insert(index, range);}
		
		public void Remove(IPRange range) {this.List.Remove(range);}
		
		public void CopyTo(IPRange[] array, int index) {this.List.CopyTo(array, index);}
		
		public int IndexOf(IPRange range) {return this.List.IndexOf(range);}
		
		public bool Contains(IPRange range) {return this.List.Contains(range);}
	}
}
