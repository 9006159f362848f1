using Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl
{
	/// <summary>
	/// 
	/// </summary>
	public class Response : BaseSaslElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "response";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public Response(XmppDocument doc)
			: base(TagName, "urn:ietf:params:xml:ns:xmpp-sasl", doc)
		{
		}
	}
}
