/*
 * A typed list of IPRange that keeps each range's owner reference in step with its membership, so
 * a range belongs to one collection at a time.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal sealed class IPRangeCollection : WithEventsCollection
	{
		public IPRangeCollection()
		{ }

		public IPRange this[int index] { get { return List[index] as IPRange; } set { List[index] = value; } }

		protected override void OnCollectionChanged(CollectionChangeEventArgs e)
		{
			IPRange range = e.Object as IPRange;
			if (e.Action == System.ComponentModel.CollectionChangeAction.Add)
			{
				// Adding a range that already has an owner, including this collection, throws.
				// Removing a range clears its owner, so it can then be added elsewhere.
				if (range._collection != null)
					throw new NotSupportedException();
				range._collection = this;
			}
			else if (e.Action == System.ComponentModel.CollectionChangeAction.Remove)
				range._collection = null;
			base.OnCollectionChanged(e);
		}

		public void Append(IPRange item) { List.Add(item); }
		public void InsertAt(int index, IPRange item) { List.Insert(index, item); }
		public void RemoveItem(IPRange item) { List.Remove(item); }
		public void CopyRangesTo(IPRange[] array, int index) { List.CopyTo(array, index); }
		public int FindIndex(IPRange item) { return List.IndexOf(item); }
		public bool ContainsRange(IPRange item) { return List.Contains(item); }
	}
}
