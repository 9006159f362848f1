using System;
using System.Collections;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// A collection of <see cref="OSRecord"/> objects.
	/// </summary>
	[Serializable()]
	internal sealed class OSRecordCollection : WithEventsCollection
	{
		/// <summary>
		/// Creates a new <see cref="OSRecordCollection"/>.
		/// </summary>
		public OSRecordCollection()
		{
		}

		/// <summary>
		/// Gets or sets the object at the specified index.
		/// </summary>
		public OSRecord this[int index]
		{
			// The "as" cast yields null, rather than throwing, when the stored item is not an
			// OSRecord.
			get { return List[index] as OSRecord; }
			set { List[index] = value; }
		}

		/// <summary>
		/// Adds an object to the end of the collection.
		/// </summary>
		public int AddRecord(OSRecord value)
		{
			// Returns the position that List.Add reports for the new item.
			return List.Add(value);
		}

		/// <summary>
		/// Adds multiple objects to the collection.
		/// </summary>
		public void AddRecords(OSRecord[] value)
		{
			if (value == null) return;
			// A null array is ignored. Each item goes through AddRecord one by one, so null
			// entries are added as they are.
			foreach (OSRecord ob in value) AddRecord(ob);
		}

		/// <summary>
		/// Adds multiple objects to the collection.
		/// </summary>
		public void AddCollection(OSRecordCollection value)
		{
			if (value == null) return;
			// A null collection is ignored. Items are enumerated through the non-generic
			// IEnumerable and added one at a time, in order.
			foreach (OSRecord ob in (IEnumerable)value) AddRecord(ob);
		}

		/// <summary>
		/// Inserts an object into the collection at the specified index.
		/// </summary>
		public void InsertRecord(int index, OSRecord value)
		{
			List.Insert(index, value);
		}

		/// <summary>
		/// Removes an object from the collection.
		/// </summary>
		public void RemoveRecord(OSRecord value)
		{
			List.Remove(value);
		}

		/// <summary>
		/// Copies contents of the collection into an Array.
		/// </summary>
		public void CopyRecordsTo(OSRecord[] array, int index)
		{
			List.CopyTo(array, index);
		}

		/// <summary>
		/// Returns the index of the specified object.
		/// </summary>
		public int IndexOfRecord(OSRecord value)
		{
			// Returns -1 when the record is not present.
			return List.IndexOf(value);
		}

		/// <summary>
		/// Returns a value indicating whether the collection contains the specified object.
		/// </summary>
		public bool ContainsRecord(OSRecord value)
		{
			return List.Contains(value);
		}
	}
}
