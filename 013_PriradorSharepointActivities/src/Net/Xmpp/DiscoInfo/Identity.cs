/*
 * Wraps a disco#info identity element whose type, name and category are all attributes, each read
 * or written directly by one property.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.DiscoInfo
{
	public class Identity : XmppElement
	{
		public const string TagName = "identity";

		public Identity(XmppDocument doc)
			: base("identity", "http://jabber.org/protocol/disco#info", doc)
		{
		}

		public string Type
		{
			get { return this.GetAttribute("type"); }
			set { this.SetAttribute("type", value); }
		}

		/// <summary>
		/// Named IdentityName, but stored in the plain name attribute.
		/// </summary>
		public string IdentityName
		{
			get { return GetAttribute("name"); }
			set { SetAttribute("name", value); }
		}

		public string Category
		{
			get { return GetAttribute("category"); }
			set { SetAttribute("category", value); }
		}
	}
}
