namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
	/// <summary>
	/// A wrapper around a stream features element.
	/// </summary>
	public class XmppStreamFeatures : XmppElement
	{
		/// <summary>
		/// Empty wrapper around the stream features element in the streams namespace.
		/// </summary>
		public XmppStreamFeatures(XmppDocument doc) : base("features", "http://etherx.jabber.org/streams", doc)
		{
		}
	}
}
