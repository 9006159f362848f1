using Prirador.SharePoint.AlertSendJob.Net.Xmpp;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp {
	/// <summary>
	/// Adds no members of its own. Its namespace comes from the stream through the Stanza
	/// constructor.
	/// </summary>
	public class Iq : Stanza
	{
        /// <summary>
        /// The local name of the XML element as defined by this class.
        /// </summary>
		public const string TagName = "iq";

		public Iq( XmppDocument doc )
			: base( TagName, doc ) {}
	} // end class Iq
} // namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
