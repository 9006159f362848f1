/*
 * Keeps an ordered list of Jid values on top of CollectionBase. The string overloads parse first
 * through Jid.Parse, so bad input throws JidMalformedException. IndexOf, Remove and the string
 * indexer rely on Jid.Equals, so matching ignores case and includes the resource.
 */
using System;
using System.Collections;

namespace Prirador.Sharepoint.Activities.Net.Xmpp {

  [Serializable]
  public class JidCollection : CollectionBase{

    public JidCollection() {
    }

    public JidCollection(int capacity) : base(capacity) {
    }

    public int Add(Jid jid) {
      return List.Add(jid);
    }

    public void Add(JidCollection jidCollection) {
      foreach (Jid jid in jidCollection) {
        Add(jid);
      }
    }

    public int Add(string jid) {
      return Add(Jid.Parse(jid));
    }

    public JidCollection Find(Jid jid, bool ignoryResource) {
      var result = new JidCollection();
      foreach (Jid thisJid in this) {
        if (Jid.Equals(thisJid, jid, ignoryResource)) {
          result.Add(thisJid);
        }
      }

      return result;
    }

    public JidCollection Find(Jid jid) {
      return Find(jid, false);
    }

    public JidCollection Find(string jid, bool ignoryResource) {
      return Find(Jid.Parse(jid), ignoryResource);
    }

    public JidCollection Find(string jid) {
      return Find(Jid.Parse(jid), false);
    }

    /// <summary>
    /// Returns the first equal entry, or null when there is none.
    /// </summary>
    public Jid this[string jid] {
      get {
        int i = IndexOf(jid);
        if (i != -1) {
          return this[i];
        }

        return null;
      }
    }

    public Jid this[int index] {
      get { return (Jid) List[index]; }
    }

    public int IndexOf(Jid jid) {
      return List.IndexOf(jid);
    }

    public int IndexOf(string jid) {
      return IndexOf(Jid.Parse(jid));
    }

    public void Remove(string jid) {
      Remove(Jid.Parse(jid));
    }

    /// <summary>
    /// Removes only the first equal entry.
    /// </summary>
    public void Remove(Jid jid) {
      List.Remove(jid);
    }
  }
}
