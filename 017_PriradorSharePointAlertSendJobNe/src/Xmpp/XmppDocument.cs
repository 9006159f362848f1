/*
 * An XML document that builds typed XMPP elements while parsing and exposes the root stream
 * element. Because CreateElement is overridden, elements created while loading XML come from the
 * element factory whenever it recognizes the name and namespace, and are plain XmlElements
 * otherwise. The connection relies on these typed nodes to tell features, SASL replies and stanzas
 * apart.
 */
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public class XmppDocument : XmlDocument
    {
        public XmppDocument()
            : base()
        {
        }

        public override XmlElement CreateElement(string prefix, string localName, string namespaceURI)
        {
            var xmppElement = XmppElementFactory.CreateElement(this, localName, namespaceURI);
            if (xmppElement != null)
            {
                // A factory element keeps its own prefix unless a non-empty one is given.
                if (prefix != string.Empty)
                {
                    xmppElement.Prefix = prefix;
                }
                return xmppElement;
            }

            return base.CreateElement(prefix, localName, namespaceURI);
        }

        public XmppStream StreamElement
        {
            get
            {
                // A namespace manager is built on each call. The root must be stream:stream in the
                // streams namespace, otherwise the query returns null.
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(NameTable);
                nsmgr.AddNamespace("stream", "http://etherx.jabber.org/streams");
                return (XmppStream)this.SelectSingleNode("stream:stream", nsmgr);
            }
        }

        public XmppStreamType StreamElementType
        {
            get
            {
                if (StreamElement != null)
                {
                    return StreamElement.StreamType;
                }
                // Unknown when the document has no root stream element.
                return XmppStreamType.Unknown;
            }
        }
    }
}
