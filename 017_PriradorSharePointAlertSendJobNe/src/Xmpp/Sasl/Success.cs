namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl
{
	/// <summary>
	/// 
	/// </summary>
	public class Success : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "success";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public Success(XmppDocument doc)
			: base(TagName, "urn:ietf:params:xml:ns:xmpp-sasl", doc)
		{
		}
	}
}
