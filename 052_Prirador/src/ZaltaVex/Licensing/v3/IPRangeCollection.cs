/*
 * A typed list of IPRange items that stores, in each item's _collection field, the collection
 * holding it, and refuses to add a range that already has an owner.
 */
using System;
namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal sealed class IPRangeCollection: WithEventsCollection
	{
		public IPRangeCollection()
		{
		}
		public IPRange this[int index]
		{
			get
			{
				return (List[index] as IPRange);
			}
			set
			{
				List[index] = value;
			}
		}
		protected override void OnCollectionChanged(CollectionEventArgs e)
		{
			IPRange item = e.Element as IPRange;
			if (e.Action == System.ComponentModel.CollectionChangeAction.Add)
			{
				// A range already owned by any collection, this one included, causes
				// NotSupportedException, so adding the same range twice is refused too.
				if (item._collection != null) throw new NotSupportedException();
				item._collection = this;
			}
			else if (e.Action == System.ComponentModel.CollectionChangeAction.Remove)
			{
				// Clearing the owner on removal lets the range be added to a collection again.
				item._collection = null;
			}
			base.OnCollectionChanged (e);
		}
		
		public void Add(IPRange value)
		{
			List.Add(value);
		}
		public void Insert(int index, IPRange value)
		{
			List.Insert(index, value);
		}
		public void Remove(IPRange value)
		{
			List.Remove(value);
		}
		public void CopyTo(IPRange[] array, int index)
		{
			List.CopyTo(array, index);
		}
		public int IndexOf(IPRange value)
		{
			return List.IndexOf(value);
		}
		public bool Contains(IPRange value)
		{
			return List.Contains(value);
		}
	}
}
