using Prirador.SharePoint.AlertSendJob.Net.Xmpp;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
	/// <summary>
	/// 
	/// </summary>
	public class Session : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "session";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public Session(XmppDocument doc)
			: base(TagName, "urn:ietf:params:xml:ns:xmpp-session", doc)
		{
		}
	}
}
