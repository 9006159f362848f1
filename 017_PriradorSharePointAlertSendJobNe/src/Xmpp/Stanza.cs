using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    /// <summary>
    /// Base class for the three major packet types, IQ, Message, and Presence. This class provides common interface
    /// and methods for working with these three types of XML stanzas.
    /// </summary>
    public abstract class Stanza : XmppElement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Stanza"/> class.
        /// </summary>
        /// <param name="name">Name of the element.</param>
        /// <param name="ownerDocument">The owner document.</param>
        protected Stanza(string name, XmppDocument ownerDocument) :
            base(name, ownerDocument.StreamElement != null ? ownerDocument.StreamElement.StreamTypeName : "jabber:client", ownerDocument)
        {
        }

        /// <summary>
        /// Gets or sets the receiver JID.
        /// </summary>
        /// <value>To.</value>
        public Jid To
        {
            // Reading parses the attribute through the explicit Jid conversion, so a malformed
            // address throws JidMalformedException when read, not when written.
            get { return (Jid)this.GetAttribute("to"); }
            // The implicit string conversion writes the Jid in its ToString form,
            // node@domain/resource, with empty parts left out.
            set { this.SetAttribute("to", value); }
        }

        /// <summary>
        /// Gets or sets the sender JID.
        /// </summary>
        /// <value>From.</value>
        public Jid From
        {
            get { return (Jid)this.GetAttribute("from"); }
            set { this.SetAttribute("from", value); }
        }

        /// <summary>
        /// Gets or sets the stanza id.
        /// </summary>
        /// <value>
        /// The stanza id.
        /// </value>
        public string Id
        {
            get { return this.GetAttribute("id"); }
            set { this.SetAttribute("id", value); }
        }

        /// <summary>
        /// The primary use of this attribute is to allow the recipient to know how to interpret or 
        /// process the stanza.
        /// </summary>
        /// <value>The type.</value>
        public string Type
        {
            // Raw type string; Message and Presence map it to their enums and fall back to a
            // default when it is not recognised.
            get { return this.GetAttribute("type"); }
            set { this.SetAttribute("type", value); }
        }

        /// <summary>
        /// Gets or sets the language.
        /// </summary>
        /// <value>The language.</value>
        public string Language
        {
            // The attribute name carries the xml prefix, so it is stored as xml:lang, not as a
            // plain lang attribute.
            get { return this.GetAttribute("xml:lang"); }
            set { this.SetAttribute("xml:lang", value); }
        }
    }
}
