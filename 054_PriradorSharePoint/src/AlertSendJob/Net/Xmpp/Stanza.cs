/*
 * Shared base for the stanza elements, holding the common to, from, id, type and xml:lang
 * attributes.
 */
using Prirador.SharePoint.AlertSendJob.Net.Xmpp;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp {
	public abstract class Stanza : XmppElement
	{
		/// <summary>
		/// The namespace comes from the document's stream element, falling back to "jabber:client"
		/// when there is none.
		/// </summary>
		protected Stanza( string localName, XmppDocument doc )
			: base( localName,
					doc.StreamElement != null ? doc.StreamElement.StreamTypeName : "jabber:client",
					doc
				)
		{}

		/// <summary>
		/// Converts between the attribute string and Jid through casts in both directions.
		/// </summary>
		public Jid To
		{
			get { return (Jid) GetAttribute( "to" ); }
			set { SetAttribute( "to", (string) value ); }
		}

		public Jid From
		{
			get { return (Jid) GetAttribute( "from" ); }
			set { SetAttribute( "from", (string) value ); }
		}

		/// <summary>
		/// Id and Type hide the inherited members and read the raw attributes directly.
		/// </summary>
		public new string Id
		{
			get { return GetAttribute( "id" ); }
			set { SetAttribute( "id", value ); }
		}

		public new string Type
		{
			get { return GetAttribute( "type" ); }
			set { SetAttribute( "type", value ); }
		}

		public string Language
		{
			get { return GetAttribute( "xml:lang" ); }
			set { SetAttribute( "xml:lang", value ); }
		}
	} // end class Stanza
} // namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
