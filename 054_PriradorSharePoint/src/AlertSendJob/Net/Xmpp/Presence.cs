/*
 * Wraps a presence stanza and exposes its type attribute and its show, status and priority
 * children. The string constants give the type attribute values that the element can carry.
 */
using System;

using Prirador.SharePoint.AlertSendJob.Net.Xmpp;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp {
	public class Presence : Stanza
	{
        /// <summary>
        /// The local name of the XML element as defined by this class.
        /// </summary>
		public const string TagName = "presence";

		public const string UnavailableTypeName = "unavailable";
		public const string SubscribeTypeName = "subscribe";
		public const string SubscribedTypeName = "subscribed";
		public const string UnsubscribeTypeName = "unsubscribe";
		public const string UnsubscribedTypeName = "unsubscribed";
		public const string ProbeTypeName = "probe";
		public const string ErrorTypeName = "error";
		public const string InvisibleTypeName = "invisible";

		public Presence( XmppDocument doc )
			: base( TagName, doc ) {}

		public PresenceType PresenceType
		{
			get
			{
				// A type text that can't be mapped to a PresenceType is read as Unavailable.
				if ( XmppElementUtil.CanGetPresenceType( Type ) )
				{
					return XmppElementUtil.GetPresenceType( Type );
				}
				return PresenceType.Unavailable;
			}
			set { Type = XmppElementUtil.GetString( value ); }
		}

		public string Show
		{
			get { return GetChildNodeInnerText( "show", NamespaceURI ); }
			set { SetChildNodeInnerText( "show", NamespaceURI, value ); }
		}

		public string Status
		{
			get { return GetChildNodeInnerText( "status", NamespaceURI ); }
			set { SetChildNodeInnerText( "status", NamespaceURI, value ); }
		}

		public int Priority
		{
			get
			{
				// A null result from the child lookup reads as priority 0; any other text must be
				// an integer or int.Parse throws.
				string s = GetChildNodeInnerText( "priority", NamespaceURI );
				if ( s == null )
				{
					return 0;
				}
				else
				{
					return int.Parse( s );
				}
			}
			set
			{
				// Priority must fit a signed byte, so for example 127 and -128 are stored while
				// 128 throws. The value is written as decimal text.
				if ( ( value < SByte.MinValue ) || ( value > SByte.MaxValue ) )
				{
					throw new ArgumentOutOfRangeException( "value", value, "The value must be an integer between -128 and +127." );
				}
				SetChildNodeInnerText( "priority", NamespaceURI, value.ToString() );
			}
		}
	} // end class Presence
} // namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
