/*
 * Provides a typed list of CustomRegistrationField on top of WithEventsCollection. Every member
 * except the for-each search passes straight through to the inherited InnerList. FindByName looks
 * for a field by name, ignoring case, and returns the first match in list order.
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
		
		public CustomRegistrationField this[int index]
		{
			get
			{
				// Because of the "as" cast, an element that is not a CustomRegistrationField comes
				// back as null instead of throwing.
				return InnerList[index] as CustomRegistrationField;
			}
			set
			{
				InnerList[index] = value;
			}
		}
		
		public CustomRegistrationField FindByName(string name)
		{
			foreach (CustomRegistrationField custom in this)
			{
				// The true argument makes the comparison ignore case, so "Email" matches "EMAIL".
				// The search returns the first hit in list order, or null when nothing matches.
				if (String.Compare(custom.Name, name, true) == 0)
					return custom;
			}
			return null;
		}
	
		public void AddField(CustomRegistrationField item)
		{
			InnerList.Add(item);
		}
	
		public void InsertField(int index, CustomRegistrationField item)
		{
			InnerList.Insert(index, item);
		}

		public void RemoveField(CustomRegistrationField item)
		{
			InnerList.Remove(item);
		}
	
		public void CopyFieldsTo(CustomRegistrationField[] ary, int index)
		{
			InnerList.CopyTo(ary, index);
		}
	
		public int IndexOfField(CustomRegistrationField item)
		{
			return InnerList.IndexOf(item);
		}

		public bool ContainsField(CustomRegistrationField item)
		{
			return InnerList.Contains(item);
		}					
	}
}
