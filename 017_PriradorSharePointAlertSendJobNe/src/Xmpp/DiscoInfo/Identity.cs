/*
 * Wraps a disco#info identity element, mapping Type, IdentityName and Category to the type, name
 * and category attributes.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.DiscoInfo
{
	public class Identity : XmppElement
	{
		public const string TagName = "identity";

		public Identity(XmppDocument ownerDocument) : base("identity", "http://jabber.org/protocol/disco#info", ownerDocument)
		{
		}

		public string Type
		{
			get
			{
				return GetAttribute("type");
			}
			set
			{
				SetAttribute("type",value);
			}
		}

		/// <summary>
		/// Maps the name attribute; XmlNode's own Name property already returns the element's tag
		/// name.
		/// </summary>
		public string IdentityName
		{
			get
			{
				return GetAttribute("name");
			}
			set
			{
				SetAttribute("name",value);
			}
		}

		public string Category
		{
			get
			{
				return GetAttribute("category");
			}
			set
			{
				SetAttribute("category",value);
			}
		}
	}
}
