/*
 * Maps each XML element, identified by its namespace and tag name, to the class that represents
 * it, so that a tag read from a stream can become a typed element object. The static constructor
 * fills one shared registry with the built-in elements before any static member is used. Callers
 * may add more through the RegisterElement overloads, and each overload ends by storing an
 * XmppElementTypeInfo under its "namespace:tagname" key. CreateElement builds that same key from a
 * tag and namespace and looks it up. On a hit it has the stored type instantiated with the owning
 * document; on a miss it returns null.
 */
using System;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp.Tls;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp.X;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp.DiscoInfo;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp.IqOob;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp.Si;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp.SiFileTransfer;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp.Ibb;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
	/// <summary>
	/// Factory class for creating Xmpp Elements.
	/// </summary>
	public sealed class XmppElementFactory
	{
		/// <summary>
		/// Single registry shared by every caller, keyed by "namespace:tagname" strings. The
		/// collection is built with NameObjectCollectionBase's default constructor, so keys are
		/// matched without regard to case.
		/// </summary>
		static private XmppElementTypeInfoCollection m_Elements;

		/// <summary>
		/// Static constructor. Registers all Xmpp imcluded XmppElements
		/// </summary>
		static XmppElementFactory()
		{
			// Created first because every RegisterElement call below adds to it; a registration
			// placed before this line would dereference null.
			m_Elements = new XmppElementTypeInfoCollection();

			// Core:
			RegisterElement("stream", "http://etherx.jabber.org/streams",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.XmppStream));
			RegisterElement("features", "http://etherx.jabber.org/streams",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.XmppStreamFeatures));
			
			// Error Stanza
			RegisterElement("error", "http://etherx.jabber.org/streams",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.XmppStreamError));
			
			// TLS
			RegisterElement("starttls", "urn:ietf:params:xml:ns:xmpp-tls",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Tls.StartTls));
			RegisterElement("proceed", "urn:ietf:params:xml:ns:xmpp-tls",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Tls.Proceed));
			// Tag names may repeat across namespaces because the key includes the namespace: this
			// entry is "urn:ietf:params:xml:ns:xmpp-tls:failure", while the SASL one is
			// "urn:ietf:params:xml:ns:xmpp-sasl:failure", so each resolves to its own class.
			RegisterElement("failure", "urn:ietf:params:xml:ns:xmpp-tls",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Tls.Failure));

			// SASL
			RegisterElement("mechanisms", "urn:ietf:params:xml:ns:xmpp-sasl",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl.Mechanisms));
			RegisterElement("mechanism", "urn:ietf:params:xml:ns:xmpp-sasl",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl.Mechanism));
			RegisterElement("auth", "urn:ietf:params:xml:ns:xmpp-sasl",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl.Auth));
			RegisterElement("challenge", "urn:ietf:params:xml:ns:xmpp-sasl",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl.Challenge));
			RegisterElement("response", "urn:ietf:params:xml:ns:xmpp-sasl",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl.Response));
			RegisterElement("failure", "urn:ietf:params:xml:ns:xmpp-sasl",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl.Failure));
			RegisterElement("abort", "urn:ietf:params:xml:ns:xmpp-sasl",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl.Abort));
			RegisterElement("success", "urn:ietf:params:xml:ns:xmpp-sasl",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl.Success));

			// Stanzas:
			RegisterElement("message", "jabber:client",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Message));
			// The same class serves both default namespaces, so a message parsed under
			// jabber:client or jabber:server yields the same Message type.
			RegisterElement("message", "jabber:server",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Message));
			RegisterElement("iq", "jabber:client",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Iq));
			RegisterElement("iq", "jabber:server",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Iq));
			RegisterElement("presence", "jabber:client",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Presence));
			RegisterElement("presence", "jabber:server",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Presence));
			
			// Stanza Error
			RegisterElement("error", "jabber:client",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.StanzaError));
			RegisterElement("error", "jabber:server",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.StanzaError));

			// Connection MetaData:
			RegisterElement("bind", "urn:ietf:params:xml:ns:xmpp-bind",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Bind));
			RegisterElement("session", "urn:ietf:params:xml:ns:xmpp-session",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Session));

			// IqAuth:
			RegisterElement("query", "jabber:iq:auth",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.IqAuth.Query));

			// IqRoster:
			RegisterElement("query", "jabber:iq:roster",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.IqRoster.Query));
			RegisterElement("item", "jabber:iq:roster",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.IqRoster.RosterItem));
			RegisterElement("group", "jabber:iq:roster",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.IqRoster.Group));
			
			//Extensions
			RegisterElement("x", "jabber:x:event",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.X.Event));
			RegisterElement("query", "http://jabber.org/protocol/disco#info",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.DiscoInfo.Query));
			RegisterElement("identity", "http://jabber.org/protocol/disco#info",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.DiscoInfo.Identity));
			RegisterElement("feature", "http://jabber.org/protocol/disco#info",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.DiscoInfo.Feature));
			RegisterElement("vCard", "vcard-temp",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp.VCard));
			RegisterElement("N", "vcard-temp",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp.Name));
			RegisterElement("ORG", "vcard-temp", typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp.Organization));
			RegisterElement("TEL", "vcard-temp",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp.Telephone));
			RegisterElement("ADR", "vcard-temp",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp.Address));
			RegisterElement("EMAIL", "vcard-temp",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp.EMail));
			RegisterElement("PHOTO", "vcard-temp",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp.Photo));
			RegisterElement("query", "jabber:iq:oob",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.IqOob.Query));
			RegisterElement("x", "jabber:iq:oob",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.IqOob.XOob));
			RegisterElement("si", "http://jabber.org/protocol/si",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Si.Si));
			RegisterElement("bad-profile", "http://jabber.org/protocol/si",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Si.BadProfile));
			RegisterElement("no-valid-streams", "http://jabber.org/protocol/si",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Si.NoValidStreams));
			RegisterElement("file", "http://jabber.org/protocol/si/profile/file-transfer",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.SiFileTransfer.File));
			RegisterElement("range", "http://jabber.org/protocol/si/profile/file-transfer",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.SiFileTransfer.Range));
			RegisterElement("x", "jabber:x:data",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.X.Data));
			RegisterElement("field", "jabber:x:data",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.X.Field));
			RegisterElement("option", "jabber:x:data",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.X.Option));
			RegisterElement("value", "jabber:x:data",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.X.Value));
			RegisterElement("open", "http://jabber.org/protocol/ibb",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Ibb.Open));
			RegisterElement("data", "http://jabber.org/protocol/ibb",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Ibb.Data));
			RegisterElement("close", "http://jabber.org/protocol/ibb",
				typeof(Prirador.SharePoint.AlertSendJob.Net.Xmpp.Ibb.Close));
		}

		/// <summary>
		/// Static members to register new xmpp elements.
		/// </summary>
		/// <param name="TagName"></param>
		/// <param name="NameSpace"></param>
		/// <param name="type">Type implementing an xmpp element</param>
		static public void RegisterElement(string TagName, string NameSpace, string type)
		{
			// Resolves the type by name with throwOnError set to true, so an unknown name throws
			// and nothing is registered. A name without an assembly qualifier is searched for only
			// in this assembly and mscorlib.
			RegisterElement(TagName, NameSpace, Type.GetType(type, true));
		}

		/// <summary>
		/// Static members to register new xmpp elements.
		/// </summary>
		/// <param name="TagName"></param>
		/// <param name="NameSpace"></param>
		/// <param name="type">Type implementing an xmpp element</param>
		static public void RegisterElement(string TagName, string NameSpace, Type Type)
		{
			RegisterElement(new XmppElementTypeInfo(TagName, NameSpace, Type));
		}

		/// <summary>
		/// Static members to register new xmpp elements.
		/// </summary>
		/// <param name="type"></param>
		static public void RegisterElement(XmppElementTypeInfo type)
		{
			// The key comes from ToString, that is GetKey(TagName, NamespaceUri). BaseAdd does not
			// reject a key that is already present; it appends another entry, and lookup by key
			// returns the first entry. Re-registering a built-in pair through this method
			// therefore leaves CreateElement returning the built-in type. Replacing an entry has
			// to go through the collection's Set method or its string indexer instead.
			m_Elements.Add(type.ToString(), type);
		}

		/// <summary>
		/// Get the XmppElementTypeInfo collection.
		/// Actually a collection of XmppElementTypeInfo items with namespace:tagname as Key
		/// </summary>
		static public XmppElementTypeInfoCollection Items
		{
			get
			{
				// Returns the live registry rather than a copy, so any change made through it
				// affects CreateElement for every caller.
				return m_Elements;
			}
		}

		/// <summary>
		/// Creates an element for the specified tag in the specified namespace.
		/// If the specified tag name and namespace are registered, returns
		/// an instance of the registered XmppElement.
		/// If the tag name and namespace are not registered, *null* is returned.
		/// </summary>
		/// <param name="doc"></param>
		/// <param name="tagName"></param>
		/// <param name="namespaceUri"></param>
		/// <returns></returns>
		static public XmppElement CreateElement(XmppDocument doc,
			string tagName, string namespaceUri)
		{
			XmppElementTypeInfo ti;

			// Builds the key the same way RegisterElement did, with the namespace first: tag "iq"
			// in "jabber:client" becomes "jabber:client:iq". The string indexer yields null for an
			// absent key, which leads to the null return below.
			ti = Items[XmppElementTypeInfo.GetKey(tagName, namespaceUri)];
			// CreateInstance passes doc as the only constructor argument. A registered type
			// without a public constructor taking an XmppDocument makes this call throw instead of
			// returning null.
			if (ti != null)
				return ti.CreateInstance(doc);
			else
				return null;
		}
	}
}
