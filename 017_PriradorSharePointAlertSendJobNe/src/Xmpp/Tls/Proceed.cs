using Prirador.SharePoint.AlertSendJob.Net.Xmpp;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Tls
{
	/// <summary>
	/// 
	/// </summary>
	public class Proceed : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public Proceed(XmppDocument doc)
			: base("proceed", "urn:ietf:params:xml:ns:xmpp-tls", doc)
		{
		}
	}
}
