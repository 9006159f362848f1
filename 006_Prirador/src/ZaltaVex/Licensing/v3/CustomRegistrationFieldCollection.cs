/*
 * Wraps the base class's dex list as a typed list of CustomRegistrationField with an extra lookup
 * by field name; the other members forward straight to dex.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal sealed class CustomRegistrationFieldCollection : WithEventsCollection
	{
		public CustomRegistrationFieldCollection()
		{
		}

		[System.Runtime.CompilerServices.IndexerName("dsf")]
		public CustomRegistrationField this[int index]
		{
			get
			{
				// The as cast yields null rather than throwing when the stored item is of another
				// type.
				return dex[index] as CustomRegistrationField;
			}		
			set
			{
				dex[index] = value;
			}		
		}				
		
		[System.Runtime.CompilerServices.IndexerName("dsf")]
		public CustomRegistrationField this[string name]
		{
			get
			{
				// Case-insensitive linear search, so "COMPANY" finds a field named "company"; the
				// first match in list order wins, and null means no match.
				foreach (CustomRegistrationField crf in this)
					if (string.Compare(crf.FieldName, name, true) == 0)
						return crf;

				return null;
			}
		}

		public void Add(CustomRegistrationField field)
		{
			dex.Add(field);
		}				
				
		public void Insert(int index, CustomRegistrationField field)
		{
			dex.Insert(index, field);
		}				
				
		public void Remove(CustomRegistrationField field)
		{
			dex.Remove(field);
		}				
				
		public void CopyTo(CustomRegistrationField[] array, int index)
		{
			dex.CopyTo(array, index);
		}				
				
		public int IndexOf(CustomRegistrationField field)
		{
			return dex.IndexOf(field);
		}				
				
		public bool Contains(CustomRegistrationField field)
		{
			return dex.Contains(field);
		}																				
	}
}
