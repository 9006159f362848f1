/*
 * A typed list of CustomRegistrationField items kept in the InnerList of WithEventsCollection. It
 * adds lookup by position or by name, plus typed wrappers for add, insert, remove, copy, index and
 * contains.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	
	[Serializable]
	sealed class CustomRegistrationFieldCollection : WithEventsCollection
	{
		public CustomRegistrationFieldCollection()
		{
		}
		
		public CustomRegistrationField this[int index]
		{
			// Yields null rather than throwing when the stored item is not a
			// CustomRegistrationField.
			get { return this.InnerList[index] as CustomRegistrationField; }
			set	{ this.InnerList[index] = value; }
		}
		
		/// <summary>
		/// Searches Name linearly and case-insensitively and returns the first match or null. When
		/// names are duplicated, later entries cannot be reached through this indexer.
		/// </summary>
		public CustomRegistrationField this[string name]
		{
			get
			{
				foreach (CustomRegistrationField l in this)
				{
					if (string.Compare(l.Name, name, true) == 0)
						return l;
				}
				
				return null;
			}
		}
		
		public void AddField(CustomRegistrationField field)
		{
			this.InnerList.Add(field);
		}

		public void InsertField(int index, CustomRegistrationField field)
		{
			this.InnerList.Insert(index, field);
		}

		public void RemoveField(CustomRegistrationField field)
		{
			this.InnerList.Remove(field);
		}

		public void CopyToArray(CustomRegistrationField[] fieldArray, int index)
		{
			this.InnerList.CopyTo(fieldArray, index);			
		}

		public int IndexOfField(CustomRegistrationField field)
		{
			return this.InnerList.IndexOf(field);
		}

		public bool ContainsField(CustomRegistrationField field)
		{
			return this.InnerList.Contains(field);
		}
	}
}
