/*
 * Wraps a message stanza element and exposes its type attribute and its subject, body and thread
 * children as properties. Each child is looked up in the stanza's own namespace, so the children
 * follow whichever stream namespace the element was created with.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp {
	public class Message : Stanza
	{
        /// <summary>
        /// The local name of the XML element as defined by this class.
        /// </summary>
		public const string TagName = "message";

		public Message( XmppDocument doc )
			: base( TagName, doc ) {}

		public MessageType MessageType
		{
			get
			{
				// When the type attribute text can't be mapped to a MessageType, the getter
				// returns Normal instead of throwing.
				if ( XmppElementUtil.CanGetMessageType( Type ) )
				{
					return XmppElementUtil.GetMessageType( Type );
				}
				return MessageType.Normal;
			}
			// The enum is turned back into its attribute text, so the getter reads back what was
			// set.
			set { Type = XmppElementUtil.GetString( value ); }
		}

		public string Subject
		{
			get { return GetChildNodeInnerText( "subject", NamespaceURI ); }
			set { SetChildNodeInnerText( "subject", NamespaceURI, value ); }
		}

		public string Body
		{
			get { return GetChildNodeInnerText( "body", NamespaceURI ); }
			set { SetChildNodeInnerText( "body", NamespaceURI, value ); }
		}

		public string Thread
		{
			get { return GetChildNodeInnerText( "thread", NamespaceURI ); }
			set { SetChildNodeInnerText( "thread", NamespaceURI, value ); }
		}
	} // end class Message
} // namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
