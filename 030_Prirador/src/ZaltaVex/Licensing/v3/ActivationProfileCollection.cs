/*
 * Keeps a typed list of ActivationProfile objects in the List inherited from WithEventsCollection,
 * and finds entries by position or by a string form of their integer ReferenceId. Each add,
 * insert, remove and lookup passes straight to that List.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
    [Serializable]
    sealed class ActivationProfileCollection : WithEventsCollection
    {
        public ActivationProfileCollection()
        {
        }
        public ActivationProfile this[int index]
        {
            // Because of the as-cast, an element that is not an ActivationProfile comes back as
            // null instead of raising an exception.
            get { return (List[index] as ActivationProfile); }
            set { List[index] = value; }
        }
        /// <summary>
        /// This indexer is read-only: it has no setter.
        /// </summary>
        public ActivationProfile this[string referenceId]
        {
            get
            {
                // The key is parsed once, then the loop scans items in order and returns the first
                // one whose ReferenceId matches, so later duplicates are never returned.
                int _referenceId = Toolbox.FastParseInt32(referenceId);
                foreach (ActivationProfile item in this)
                {
                    if (item.ReferenceId == _referenceId)
                        return item;
                }
                // Null when no item matches.
                return null;
            }            
        }
        public int Add(ActivationProfile profile)
        {
            return List.Add(profile);
        }
        public void AddRange(ActivationProfile[] profiles)
        {
            // A null array is ignored and adds nothing.
            if (profiles == null)
                return;
            foreach (ActivationProfile item in profiles)
            {
                Add(item);
            }
        }
        public void AddRange(ActivationProfileCollection profiles)
        {
            if (profiles == null)
                return;
            foreach (ActivationProfile item in profiles)
            {
                Add(item);
            }
        }
        public void Insert(int index, ActivationProfile profile)
        {
            List.Insert(index, profile);
        }
        public void Remove(ActivationProfile profile)
        {
            List.Remove(profile);
        }
        public void CopyTo(ActivationProfile[] array, int index)
        {
            List.CopyTo(array, index);
        }
        public int IndexOf(ActivationProfile profile)
        {
            return List.IndexOf(profile);
        }
        public bool Contains(ActivationProfile profile)
        {
            return List.Contains(profile);
        }
    }
}
