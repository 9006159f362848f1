using System;
using System.Xml;

namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
    /// <summary>
    /// Represents XMPP protocol XML request\response document.
    /// </summary>
    public class XmppDocument : XmlDocument
    {
        /// <summary>
        /// Creates xml element for any type given in localName and namespaceURI
        /// </summary>
        /// <param name="prefix"></param>
        /// <param name="localName"></param>
        /// <param name="namespaceURI"></param>
        /// <returns></returns>
        public override XmlElement CreateElement(string prefix, string localName, string namespaceURI)
        {
            // Every element created while loading or adding goes through the factory, so typed
            // classes like Stanza or Iq come back. Unknown names fall back to a plain XmlElement.
            // An empty prefix is not copied, so default-namespace elements stay unprefixed.
            XmppElement xmppElement = XmppElementFactory.CreateElement(this, localName, namespaceURI);
            if (xmppElement != null)
            {
                if(prefix != String.Empty)
                {
                    xmppElement.Prefix = prefix;
                }
                return xmppElement;
            }
            return base.CreateElement(prefix, localName, namespaceURI);
        }

        /// <summary>
        /// Represents top-level stream element which goes right after <?xml version="1.0"?>
        /// </summary>
        public XmppStream StreamElement
        {
            get
            {
                // The lookup goes by namespace URI through a freshly bound prefix, so it works
                // whatever prefix the document itself uses. It returns null when there is no
                // stream root.
                XmlNamespaceManager nsMgr = new XmlNamespaceManager(this.NameTable);
                nsMgr.AddNamespace("stream", "http://etherx.jabber.org/streams");
                return (XmppStream)this.SelectSingleNode("stream:stream", nsMgr);
            }
        }

        /// <summary>
        /// Determines type of the stream. 
        /// <see cref="StreamElement.StreamType"/>
        /// </summary>
        public XmppStreamType StreamElementType
        {
            get
            {
                if (StreamElement != null)
                {
                    return StreamElement.StreamType;
                }
                // Unknown is reported when no stream root is present.
                return XmppStreamType.Unknown;
            }
        }
    }
}
