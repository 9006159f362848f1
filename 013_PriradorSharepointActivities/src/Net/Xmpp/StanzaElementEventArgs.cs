/*
 * Event data that hands a Stanza to handlers; the setter also lets the stanza be replaced.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp {

  public class StanzaElementEventArgs : EventArgs {

    private Stanza _stanza;

    public Stanza Stanza {
      get { return _stanza; }
      set { _stanza = value; }
    }

    public StanzaElementEventArgs(Stanza stanza) {
      Stanza = stanza;
    }
  }
}
