using Prirador.SharePoint.AlertSendJob.Net.Xmpp;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Tls
{
	/// <summary>
	/// Represents a TLS failure element.
	/// 
	/// <failure xmlns='urn:ietf:params:xml:ns:xmpp-tls'/>
	/// </summary>
	public class Failure : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public Failure(XmppDocument doc)
			: base("failure", "urn:ietf:params:xml:ns:xmpp-tls", doc)
		{
		}
	}
}
