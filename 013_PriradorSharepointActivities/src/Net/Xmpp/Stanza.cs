using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
	public abstract class Stanza : XmppElement
	{
		/// <summary>
		/// Takes the stream element's namespace when the document has one, otherwise jabber:client.
		/// Stanzas created before a stream element exists therefore use the client namespace.
		/// </summary>
		protected Stanza(string name, XmppDocument doc)
			: base(name, doc.StreamElement != null ? doc.StreamElement.StreamTypeName : "jabber:client", doc)
		{
		}

		#region Public Properties
		/// <summary>
		/// Gets or sets the to jid of this element.
		/// </summary>
		public Jid To
		{
			// To and From go through Jid's conversions from and to string.
			get { return (Jid)GetAttribute("to"); }
			set { SetAttribute("to", (string)value); }
		}

		/// <summary>
		/// Gets or sets the from jid of this element.
		/// </summary>
		public Jid From
		{
			get { return (Jid)GetAttribute("from"); }
			set { SetAttribute("from", (string)value); }
		}

		/// <summary>
		/// Gets or sets the id of this element.
		/// </summary>
		public string Id
		{
			get { return this.GetAttribute("id"); }
			set { SetAttribute("id", value); }
		}

		/// <summary>
		/// Gets or sets the type of this element.
		/// </summary>
		public string Type
		{
			get { return this.GetAttribute("type"); }
			set { SetAttribute("type", value); }
		}

		/// <summary>
		/// Gets or sets the xml:lang attribute of this element.
		/// </summary>
		public string Language
		{
			get { return GetAttribute("xml:lang"); }
			set { SetAttribute("xml:lang", value); }
		}

		#endregion
	}
}
