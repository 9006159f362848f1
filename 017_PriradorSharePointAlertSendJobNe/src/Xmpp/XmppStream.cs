using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
	/// <summary>
	/// Wrapper for a stream in XMPP.
	/// </summary>
	public class XmppStream : XmppElement
	{
		/// <summary>
		/// The tag name.
		/// </summary>
		public const string TagName = "stream"; 

		/// <summary>
		/// Expects an unqualified element.
		/// </summary>
		/// <param name="doc">
		/// The XmppDocument class containing this unqualified element.
		/// </param>
		public XmppStream(XmppDocument doc) : base("stream", "http://etherx.jabber.org/streams", doc)
		{
		}

		/// <summary>
		/// Gets the unique ID of the stream.
		/// </summary>
		public string Id
		{
			get
			{
				return GetAttribute("id");
			}
			set
			{
				SetAttribute("id", value);
			}
		}
		
		/// <summary>
		/// Gets the version of the stream.
		/// </summary>
		public string Version
		{
			get
			{
				return GetAttribute("version");
			}
			set
			{
				SetAttribute("version", value);
			}
		}

		/// <summary>
		/// Gets the JID of the sender of the stream.
		/// </summary>
		public Jid From
		{
			get
			{
				return (Jid)GetAttribute("from");
			}
			set
			{
				SetAttribute("from", (string)value);
			}
		}

		/// <summary>
		/// Gets the JID of the recipient of the stream.
		/// </summary>
		public Jid To
		{
			get
			{
				return (Jid)GetAttribute("to");
			}
			set
			{
				SetAttribute("to", (string)value);
			}
		}
		
		/// <summary>
		/// Gets the xml:lang attribute of the stream.
		/// </summary>
		public string Language
		{
			get
			{
				return GetAttribute("xml:lang");
			}
			set
			{
				SetAttribute("xml:lang", value);
			}
		}

		/// <summary>
		/// Gets the type of stream this object wraps (for client-to-client, server-to-server,
		/// e.g. "jabber:client", "jabber:server").
		/// </summary>
		public XmppStreamType StreamType
		{
			get
			{
				// Throws if the xmlns attribute is absent, because the indexer returns null. It
				// also throws ArgumentOutOfRangeException for a namespace other than jabber:client
				// or jabber:server.
				return Prirador.SharePoint.AlertSendJob.Net.Xmpp.XmppElementUtil.GetStreamType(Attributes["xmlns"].Value);
			}
		}
		
		/// <summary>
		/// Gets the name of the type of stream this object wraps.
		/// </summary>
		public string StreamTypeName
		{
			get
			{
				// Child stanzas are created in this namespace, so they share the default namespace
				// of the stream.
				return Attributes["xmlns"].Value;
			}
		}
		
		/// <summary>
		/// Gets the first XmppElement child child within this stream object. (e.g. the
		/// immediate child that is a message, iq, or presence stanza).
		/// </summary>
		/// <returns>
		/// An XmppElement object or null if no element object exists
		/// in this stream object.
		/// </returns>
		public XmppElement XmppCommand
		{
			get
			{
				// Find the root xmpp stanza (e.g. <message>, <iq>, <presence>)
				return SelectSingleNode("*") as XmppElement;
			}
		}
		
		// ---
		// Element helpers
		// ---
		
		public Presence AddPresenceElement()
		{
			// The cast relies on AddElement producing the Presence wrapper for this name and
			// namespace. A different element type would make the cast throw InvalidCastException.
			return (Presence)AddElement("presence", StreamTypeName);
		}
		
		/// <summary>
		/// The child is created in the stream's own namespace. The cast to Iq relies on the
		/// document mapping "iq" to that wrapper.
		/// </summary>
		public Iq AddIqElement()
		{
			return (Iq)AddElement("iq", StreamTypeName);
		}
		
		/// <summary>
		/// The child is created in the stream's own namespace. The cast to Message relies on the
		/// document mapping "message" to that wrapper.
		/// </summary>
		public Message AddMessageElement()
		{
			return (Message)AddElement("message", StreamTypeName);
		}		
	}
}
