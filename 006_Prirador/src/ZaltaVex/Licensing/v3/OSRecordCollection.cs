/*
 * Typed list of ↂ records over the base class's dex list, with two range adds; the remaining
 * members forward straight to dex.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal sealed class OSRecordCollection : WithEventsCollection
	{
		public OSRecordCollection()
		{
		}

		[System.Runtime.CompilerServices.IndexerName("dri")]
		public ↂ this[int index]
		{
			get
			{
				// Yields null instead of throwing if the slot holds something other than ↂ.
				return dex[index] as ↂ;
			}		
			set
			{
				dex[index] = value;
			}		
		}				

		public int Add(ↂ record)
		{
			return dex.Add(record);
		}				
				
		/// <summary>
		/// A null array is ignored; otherwise each record goes through Add one by one, in order.
		/// </summary>
		public void AddRange(ↂ[] records)
		{
			if (records == null)
				return;

			foreach (ↂ i in records)
				Add(i);
		}				
				
		public void AddRange(OSRecordCollection records)
		{
			if (records == null)
				return;
							
			foreach (ↂ i in records)
				Add(i);
		}				
				
		public void Insert(int index, ↂ record)
		{
			dex.Insert(index, record);
		}				
				
		public void Remove(ↂ record)
		{
			dex.Remove(record);
		}				
				
		public void CopyTo(ↂ[] array, int index)
		{
			dex.CopyTo(array, index);
		}				
				
		public int IndexOf(ↂ record)
		{
			return dex.IndexOf(record);
		}				
				
		public bool Contains(ↂ record)
		{
			return dex.Contains(record);
		}																				
	}

}
