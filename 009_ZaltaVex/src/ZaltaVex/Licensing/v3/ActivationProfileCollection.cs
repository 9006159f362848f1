/*
 * Typed wrapper over WithEventsCollection's List for ActivationProfile items. Each member forwards
 * to List, casting on reads.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal sealed class ActivationProfileCollection : WithEventsCollection
	{
		public ActivationProfileCollection()
		{
		}
		
		public new ActivationProfile this[int index]
		{
			get
			{
				return List[index] as ActivationProfile;
			}
			set
			{
				List[index] = value;
			}
		}

		public ActivationProfile this[string referenceId]
		{
			get
			{
				var id = XmlValueConverter.ToInt32(referenceId);
				// Parses the key with XmlValueConverter.ToInt32, then scans in order. When
				// reference ids repeat, the earliest profile wins; with no match the result is
				// null.
				foreach (ActivationProfile profile in this)
				{
					if (profile.ReferenceId == id)
						return profile;
				}
				
				return null;
			}
		}

		public int AddProfile(ActivationProfile item)
		{
			return List.Add(item);
		}
		
		public void AddRange(ActivationProfile[] items)
		{
			// A null array is ignored rather than rejected, as is a null collection in
			// AddCollection.
			if (items == null)
				return;

			for (var i = 0; i < items.Length; i++)
			{
				ActivationProfile item = items[i];
				AddProfile(item);
			}
		}

		public void AddCollection(ActivationProfileCollection items)
		{
			if (items == null)
				return;

			foreach (ActivationProfile item in items)
			{
				AddProfile(item);
			}
		}

		public void InsertAt(int index, ActivationProfile value)
		{
			List.Insert(index, value);
		}
		
		public void RemoveProfile(ActivationProfile value)
		{
			List.Remove(value);
		}

		public void CopyToArray(ActivationProfile[] array, int index)
		{
			List.CopyTo(array, index);
		}
		
		public int IndexOfProfile(ActivationProfile value)
		{
			return List.IndexOf(value);
		}
		
		public bool ContainsProfile(ActivationProfile value)
		{
			return List.Contains(value);
		}
	}
}
