/*
 * Wraps a disco#info feature element, keeping its only value in the var attribute rather than in a
 * child element.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.DiscoInfo
{
	internal class Feature : XmppElement
	{
		public const string FeatureTagName = "feature";

		public Feature(XmppDocument doc)
			: base("feature", "http://jabber.org/protocol/disco#info", doc)
		{
		}

		public string Variable
		{
			get { return this.GetAttribute("var"); }
			set { this.SetAttribute("var", value); }
		}
	}
}
