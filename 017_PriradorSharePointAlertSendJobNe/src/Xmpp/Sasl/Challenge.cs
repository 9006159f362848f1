namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl
{
	/// <summary>
	/// 
	/// </summary>
	public class Challenge : BaseSaslElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "challenge";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public Challenge(XmppDocument doc)
			: base(TagName, "urn:ietf:params:xml:ns:xmpp-sasl", doc)
		{
		}
	}
}
