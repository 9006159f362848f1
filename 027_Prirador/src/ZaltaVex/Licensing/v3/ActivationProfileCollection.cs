/*
 * Typed list of activation profiles, stored in the InnerList of WithEventsCollection and looked up
 * by position or by reference id.
 */
using System;

using ZaltaVex.Licensing.v3;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal sealed class ActivationProfileCollection : WithEventsCollection
	{






		public ActivationProfileCollection()
		{
		}
		public ActivationProfile this[int index]
		{
			get { return InnerList[index] as ActivationProfile; }
			set { InnerList[index] = value; }
		}

		public ActivationProfile this[string referenceId]
		{
			get
			{
				// Parses the id and searches linearly, returning the first profile with that
				// ReferenceId or null.
				int refid = Converter.ToInt32(referenceId);
				foreach (ActivationProfile item in this)
				{
					if (item.ReferenceId == refid) return item as ActivationProfile;
				}
				return null;
			}
		}

		public int Add(ActivationProfile value)
		{
			return base.InnerList.Add(value);
		}
		public void AddRange(ActivationProfile[] value)
		{
			if (value == null) return;
			foreach (ActivationProfile z in value)
			{
				Add(z);
			}
		}

		/// <summary>
		/// Adds the other collection's items one by one, so both collections then share the same
		/// profile objects.
		/// </summary>
		public void AddRange(ActivationProfileCollection value)
		{
			if (value == null) return;
			foreach (ActivationProfile z in value)
			{
				Add(z);
			}
		}
		public void InsertAt(int index, ActivationProfile value)
		{
			InnerList.Insert(index, value);
		}
		public void Remove(ActivationProfile value)
		{
			InnerList.Remove(value);
		}

		public void CopyTo(ActivationProfile[] array, int arrayIndex)
		{
			InnerList.CopyTo(array, arrayIndex);
		}

		public int IndexOf(ActivationProfile item)
		{
			return InnerList.IndexOf(item);
		}

		public bool Contains(ActivationProfile item)
		{
			return InnerList.Contains(item);
		}
	}
}
