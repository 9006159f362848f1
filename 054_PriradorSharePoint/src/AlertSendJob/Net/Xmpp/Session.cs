namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp {
	public class Session : XmppElement
	{
		/// <summary>
		/// The local name of the XML element as defined by this class.
		/// </summary>
		public const string TagName = "session";
		
		/// <summary>
		/// Passes the literal element name, which equals TagName, so keep the two in step.
		/// </summary>
		public Session( XmppDocument doc )
			: base( "session", "urn:ietf:params:xml:ns:xmpp-session", doc ) {}
	} // end class Session
} // namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
