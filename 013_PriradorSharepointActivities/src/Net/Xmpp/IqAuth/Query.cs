/*
 * Wraps a jabber:iq:auth query whose username, password, digest and resource are child elements in
 * that same namespace, each read and written as inner text.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.IqAuth
{
	public class Query : XmppElement
	{
		public const string TagName = "query";

		public Query(XmppDocument doc)
			: base("query", "jabber:iq:auth", doc)
		{
		}

		#region Properties
		/// <summary>
		/// Gets the username of the account to user.
		/// </summary>
		public string Username
		{
			get { return GetChildNodeInnerText("username", "jabber:iq:auth"); }
			set { SetChildNodeInnerText("username", "jabber:iq:auth", value); }
		}

		public string Password
		{
			// The password is kept as ordinary child text, so it is part of the element's XML
			// content.
			get { return GetChildNodeInnerText("password", "jabber:iq:auth"); }
			set { SetChildNodeInnerText("password", "jabber:iq:auth", value); }
		}

		public string Digest
		{
			// Digest and Password are separate children; setting one leaves the other in place.
			get { return GetChildNodeInnerText("digest", "jabber:iq:auth"); }
			set { SetChildNodeInnerText("digest", "jabber:iq:auth", value); }
		}

		public string Resource
		{
			get { return GetChildNodeInnerText("resource", "jabber:iq:auth"); }
			set { SetChildNodeInnerText("resource", "jabber:iq:auth", value); }
		}
		#endregion
	}
}
