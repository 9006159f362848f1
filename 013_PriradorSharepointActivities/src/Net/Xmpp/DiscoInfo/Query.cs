/*
 * Wraps a disco#info query element and lists its identity and feature children.
 */
using System.Xml;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.DiscoInfo
{
	public class Query : XmppElement
	{
		public const string TagName = "query";

		public Query(XmppDocument doc)
			: base("query", "http://jabber.org/protocol/disco#info", doc)
		{
		}

		public XmlNodeList IdentityItems
		{
			get
			{
				// A new namespace manager binds prefix r to disco#info on every call, because an
				// unprefixed XPath name matches only elements with no namespace and would miss
				// these children.
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(OwnerDocument.NameTable);
				nsmgr.AddNamespace("r", "http://jabber.org/protocol/disco#info");

				// Only direct children are selected, so identity elements nested deeper are not
				// returned.
				return this.SelectNodes("r:identity", nsmgr);
			}
		}

		public XmlNodeList FeatureItems
		{
			get
			{
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(OwnerDocument.NameTable);
				nsmgr.AddNamespace("r", "http://jabber.org/protocol/disco#info");

				return this.SelectNodes("r:feature", nsmgr);
			}
		}
	}
}
