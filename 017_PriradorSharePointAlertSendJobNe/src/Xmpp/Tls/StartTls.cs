/*
 * Wraps a starttls element whose optional required child acts as a boolean flag, where presence
 * means true. Both accessors build a namespace manager bound to the TLS namespace, so the XPath
 * "tls:required" matches the namespaced child and not an unqualified one.
 */
using System.Xml;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Tls
{
	/// <summary>
	/// 
	/// <starttls xmlns='urn:ietf:params:xml:ns:xmpp-tls'>
	///   <required/>
	/// </starttls>
	/// </summary>
	public class StartTls : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "starttls";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public StartTls(XmppDocument doc)
			: base(TagName, "urn:ietf:params:xml:ns:xmpp-tls", doc)
		{
		}


		/// <summary>
		/// 
		/// </summary>
		public bool Required
		{
			get
			{
				XmlNamespaceManager nsMgr = new XmlNamespaceManager(OwnerDocument.NameTable);
				nsMgr.AddNamespace("tls", "urn:ietf:params:xml:ns:xmpp-tls");

				return (SelectSingleNode("tls:required", nsMgr) != null);
			}
			set
			{
				XmlNamespaceManager nsMgr = new XmlNamespaceManager(OwnerDocument.NameTable);
				nsMgr.AddNamespace("tls", "urn:ietf:params:xml:ns:xmpp-tls");

				XmlNode node = SelectSingleNode("tls:required", nsMgr);

				// Works the same however often it is called: true appends required only when it is
				// absent, and false removes it only when present, so repeated sets never duplicate
				// the child or fail.
				if (value == true)
				{
					if (node == null)
					{
						node = OwnerDocument.CreateElement("required", "urn:ietf:params:xml:ns:xmpp-tls");
						AppendChild(node);
					}
				}
				else
				{
					if (node != null)
					{
						RemoveChild(node);
					}
				}
			}
		}
	}
}
