/*
 * An ordered list of activation profiles on top of WithEventsCollection's InnerList, with typed
 * add, insert, remove and lookup helpers. The string indexer parses its argument as an integer
 * reference id and returns the first profile with that ReferenceId, or null if none matches.
 */
using System;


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
      get { return InnerList[index] as ActivationProfile;}
      set { InnerList[index] = value; }
    }

    public ActivationProfile this[string referenceId]
    {
      get
      {
        int id = ResourceLoader.ToInt32(referenceId);
        foreach(ActivationProfile ap in this)
        {
          if(ap.ReferenceId == id)
            return ap;
        }
        
        return null;
      }
    }
    
    
    public int AddProfile(ActivationProfile profile)
    {
      return InnerList.Add(profile);
    }

    /// <summary>
    /// A null array or collection is ignored. Each element goes through AddProfile in order, and
    /// duplicates are not filtered.
    /// </summary>
    public void AddProfiles(ActivationProfile[] profiles)
    {
      if(profiles == null)
        return;
        
      foreach(ActivationProfile profile in profiles)
        AddProfile(profile);
    }

    public void AppendProfiles(ActivationProfileCollection profiles)
    {
      if(profiles == null)
        return;
        
      foreach(ActivationProfile profile in profiles)
        AddProfile(profile);
    }
    
    public void InsertProfile(int index, ActivationProfile profile)
    {
      InnerList.Insert(index, profile);
    }

    public void RemoveProfile(ActivationProfile profile)
    {
      InnerList.Remove(profile);
    }

    public void CopyProfilesTo(ActivationProfile[] array, int index)
    {
      InnerList.CopyTo(array, index);
    }

    public int IndexOfProfile(ActivationProfile value)
    {
      return InnerList.IndexOf(value);
    }

    public bool ContainsProfile(ActivationProfile value)
    {
      return InnerList.Contains(value);
    }
  }
}
