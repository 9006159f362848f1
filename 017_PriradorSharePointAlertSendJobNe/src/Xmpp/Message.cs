using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    /// <summary>
    /// The 'message' element.
    /// </summary>
    public class Message : Stanza
    {
        /// <summary>
        /// The 'message' tag name.
        /// </summary>
        public const string TagName = "message";

        /// <summary>
        /// Initializes a new instance of the <see cref="Message"/> class.
        /// </summary>
        /// <param name="ownerDocument">The ownerDocument.</param>
        public Message(XmppDocument ownerDocument)
            : base(TagName, ownerDocument) { }

        /// <summary>
        /// Gets or sets the type of the message.
        /// </summary>
        /// <value>The type of the message.</value>
        public MessageType MessageType
        {
            get
            {
                // An unrecognised or missing type reads as Normal instead of throwing.
                if (XmppElementUtil.CanGetMessageType(this.Type))
                    return XmppElementUtil.GetMessageType(this.Type);
                else
                    return MessageType.Normal;
            }
            set { this.Type = XmppElementUtil.GetString(value); }
        }

        /// <summary>
        /// Gets or sets the message subject.
        /// </summary>
        /// <value>The subject.</value>
        public string Subject
        {
            // Child elements use the stanza's own namespace, which follows the stream type, with
            // jabber:client as the fallback.
            get { return this.GetChildNodeInnerText("subject", this.NamespaceURI); }
            set { this.SetChildNodeInnerText("subject", this.NamespaceURI, value); }
        }

        /// <summary>
        /// Gets or sets the message body.
        /// </summary>
        /// <value>The body.</value>
        public string Body
        {
            get { return this.GetChildNodeInnerText("body", this.NamespaceURI); }
            set { this.SetChildNodeInnerText("body", this.NamespaceURI, value); }
        }

        /// <summary>
        /// Gets or sets the message thread.
        /// </summary>
        /// <value>The thread.</value>
        public string Thread
        {
            get { return this.GetChildNodeInnerText("thread", this.NamespaceURI); }
            set { this.SetChildNodeInnerText("thread", this.NamespaceURI, value); }
        }
    }
}
