/*
 * Wraps a disco#info query element and lists its identity and feature children through XPath
 * selections.
 */
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.DiscoInfo
{
	public class Query : XmppElement
	{
		public const string TagName = "query";

		public Query(XmppDocument ownerDocument) : base("query", "http://jabber.org/protocol/disco#info", ownerDocument)
		{
		}

		public XmlNodeList IdentityItems
		{
			get
			{
				XmlNamespaceManager xmlns = new XmlNamespaceManager(OwnerDocument.NameTable);
				// The prefix r binds the disco#info namespace so the relative XPath matches
				// namespaced direct children; an unprefixed name would match only elements with no
				// namespace.
				xmlns.AddNamespace("r", "http://jabber.org/protocol/disco#info");
				return SelectNodes("r:identity", xmlns);
			}
		}

		public XmlNodeList FeatureItems
		{
			get
			{
				XmlNamespaceManager xmlns = new XmlNamespaceManager(OwnerDocument.NameTable);
				xmlns.AddNamespace("r", "http://jabber.org/protocol/disco#info");
				return SelectNodes("r:feature", xmlns);
			}
		}
	}
}
