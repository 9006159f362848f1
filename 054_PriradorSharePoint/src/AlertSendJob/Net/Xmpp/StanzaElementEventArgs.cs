/*
 * Event arguments that carry one stanza to handlers. The constructor sets the stanza, and the
 * property can replace it.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp {
	public class StanzaElementEventArgs : EventArgs
	{
		private Stanza _stanza;

		public Stanza Stanza
		{
			get { return _stanza; }
			set { _stanza = value; }
		}

		public StanzaElementEventArgs( Stanza stanza )
		{
			Stanza = stanza;
		}
	} // end class StanzaElementEventArgs
} // namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
