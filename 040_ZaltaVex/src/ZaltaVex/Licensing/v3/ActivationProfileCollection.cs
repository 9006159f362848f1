/*
 * A typed wrapper over the base collection's List that holds ActivationProfile items. It adds
 * lookup by position or by a reference id given as text, plus typed add, insert, remove and search
 * operations that forward to that list.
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

		public ActivationProfile this[int index] 
		{
			get { return this.List[index] as ActivationProfile; }
			set { this.List[index] = value; }
		}

		public ActivationProfile this[string referenceId]
		{
			get
            {
                // The text id is converted to an integer once, then compared with each profile's
                // ReferenceId in list order; the first match is returned, or null when none
                // matches.
                int rid = Toolbox.FastParseInt32(referenceId);
				foreach(ActivationProfile profile in this)
					if(profile.ReferenceId == rid)
						return profile;
				return null;
			}
		}

		public int Add(ActivationProfile profile)
		{
			return this.List.Add(profile);
		}

		public void AddRange(ActivationProfile[] profiles) 
		{
			// A null array is ignored rather than rejected.
			if(profiles == null)
				return;
			foreach (ActivationProfile profile in profiles)
				this.Add(profile);
		}

		public void AddRange(ActivationProfileCollection profiles) 
		{
            if (profiles == null)
                return;
			foreach (ActivationProfile profile in profiles)
				this.Add(profile);
		}

		public void Insert(int index, ActivationProfile profile) 
		{
			this.List.Insert(index, profile);
		}

		public void Remove(ActivationProfile profile) 
		{
			this.List.Remove(profile);
		}

		public void CopyTo(ActivationProfile[] array, int index)
		{
			this.List.CopyTo(array, index);
		}

		public int IndexOf(ActivationProfile profile) 
		{
			return(this.List.IndexOf(profile));
		}

		public bool Contains(ActivationProfile profile) 
		{
			return(this.List.Contains(profile));
		}
	}
}
