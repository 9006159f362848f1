/*
 * Wraps a disco#info feature element whose only exposed data is its var attribute, read and
 * written directly.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.DiscoInfo
{
	internal class Feature : XmppElement
	{
		public const string TagName = "feature";

		public Feature(XmppDocument ownerDocument) : base("feature", "http://jabber.org/protocol/disco#info", ownerDocument)
		{}

		public string Var
		{
			get
			{
				return GetAttribute("var");
			}
			set
			{
				SetAttribute("var", value);
			}
		}
	}
}
