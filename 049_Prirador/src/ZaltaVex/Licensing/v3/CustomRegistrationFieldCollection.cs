/*
 * A typed list of CustomRegistrationField items over the base collection's InnerList, adding a
 * case-insensitive lookup by field name. Each typed method forwards straight to InnerList with no
 * extra checks of its own.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal sealed class CustomRegistrationFieldCollection : WithEventsCollection
	{
		public CustomRegistrationField this[int index]
		{
			get
			{
				// The as cast yields null rather than throwing if the slot holds some other object
				// type.
				return InnerList[index] as CustomRegistrationField;
			}
			set
			{
				InnerList[index] = value;
			}
		}

		public CustomRegistrationField FindByName(string name)
		{
			foreach (CustomRegistrationField item in this)
			{
				// ignoreCase is true and the first match wins, so names differing only in case
				// return the earlier item; a null name matches only an item whose FieldName is
				// also null.
				if (string.Compare(item.FieldName, name, true) == 0)
				{
					return item;
				}
			}
			return null;
		}

		public void AddField(CustomRegistrationField value)
		{
			InnerList.Add(value);
		}

		public void InsertField(int index, CustomRegistrationField value)
		{
			InnerList.Insert(index, value);
		}

		public void RemoveField(CustomRegistrationField value)
		{
			InnerList.Remove(value);
		}

		public void CopyFieldsTo(CustomRegistrationField[] array, int index)
		{
			InnerList.CopyTo(array, index);
		}

		public int IndexOfField(CustomRegistrationField value)
		{
			return InnerList.IndexOf(value);
		}

		public bool ContainsField(CustomRegistrationField value)
		{
			return InnerList.Contains(value);
		}
	}
}
