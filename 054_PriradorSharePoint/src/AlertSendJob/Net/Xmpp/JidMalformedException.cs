/*
 * Stanza error raised for an invalid Jid, with condition JidMalformed; the message is a format
 * string whose {0} receives the Jid.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp {
	public class JidMalformedException : StanzaErrorException
	{
		public JidMalformedException( string jid )
			: this( "Invalid Jid: {0}.", jid ) {}

		public JidMalformedException( string msg, string jid )
			: base( StanzaErrorCondition.JidMalformed, string.Format( msg, jid ) ) {}
	} // end class JidMalformedException
} // namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
