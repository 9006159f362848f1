/*
 * Wraps a stanza's error element. It maps the type attribute to StanzaErrorType, and the condition
 * child in the stanzas namespace to StanzaErrorCondition. It also manages an optional text child
 * and a numeric legacy code attribute.
 */
using System;
using System.Xml;

using Prirador.SharePoint.AlertSendJob.Net.Xmpp;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp {
	public class StanzaError : XmppElement
	{
        /// <summary>
        /// The local name of the XML element as defined by this class.
        /// </summary>
		public const string TagName = "error";

		/// <summary>
		/// Takes its namespace from doc.StreamElement, so the document must already have a stream
		/// element.
		/// </summary>
		public StanzaError( XmppDocument doc )
			: base( "error", doc.StreamElement.StreamTypeName, doc )
		{}

		public StanzaErrorType ErrorType
		{
			get { return XmppElementUtil.GetStanzaErrorType( GetAttribute( "type" ) ); }
			set
			{
				// Types that have no string form are rejected with ArgumentOutOfRangeException
				// before the attribute is touched.
				if ( !XmppElementUtil.CanGetString( value ) )
					throw new System.ArgumentOutOfRangeException();
				SetAttribute( "type", XmppElementUtil.GetString( value ) );
			}
		}

		protected XmlNode GetConditionNode()
		{
			// Returns the first child in the stanzas namespace whose name maps to a known
			// condition, or null.
			foreach ( XmlNode node in ChildNodes ) {
				if ( node.NamespaceURI == "urn:ietf:params:xml:ns:xmpp-stanzas" &&
					 XmppElementUtil.CanGetStanzaErrorCondition( node.Name ) )
					return node;
			}
			return null;
		}

		protected XmlNode GetTextNode()
		{
			return SelectChildNode( "text", "urn:ietf:params:xml:ns:xmpp-stanzas" );
		}

		public StanzaErrorCondition Condition
		{
			get
			{
				XmlNode node = GetConditionNode();
				// An error element with no recognised condition reads as UndefinedCondition.
				if ( node == null )
					return StanzaErrorCondition.UndefinedCondition;
				return XmppElementUtil.GetStanzaErrorCondition( node.Name );
			}

			set
			{
				XmlNode conditionNode = GetConditionNode();
				if ( conditionNode != null ) {
					// Setting the condition it already has leaves the element unchanged. Otherwise
					// the old condition element is removed, so at most one remains.
					if ( XmppElementUtil.GetStanzaErrorCondition( conditionNode.Name ) == value )
						return;
					RemoveChild( conditionNode );
				}
				XmlNode node = OwnerDocument.CreateElement(
						XmppElementUtil.GetString( value ),
						"urn:ietf:params:xml:ns:xmpp-stanzas" );
				// The new condition element is placed before an existing text element, so the
				// condition precedes the text.
				XmlNode textNode = GetTextNode();
				if ( textNode != null )
					InsertBefore( node, textNode );
				else
					AppendChild( node );
			}
		}

		public string Text
		{
			get
			{
				XmlNode node = GetTextNode();
				if ( node != null )
					return node.InnerText;
				else
					return null;
			}

			set
			{
				XmlNode node = GetTextNode();
				if ( node != null ) {
					// Setting null removes the text element; setting a value when none exists
					// creates it.
					if ( value != null )
						node.InnerText = value;
					else
						RemoveChild( node );
				} else {
					if ( value != null ) {
						node = OwnerDocument.CreateElement( "text", "urn:ietf:params:xml:ns:xmpp-stanzas" );
						node.InnerText = value;
						AppendChild( node );
					}
				}
			}
		}

		public int LegacyErrorCode
		{
			get
			{
				string s = GetAttribute( "code" );
				// An empty code attribute reads as 0; any other text is parsed as an integer.
				if ( s != string.Empty )
					return int.Parse( s );
				return 0;
			}
			set { SetAttribute( "code", value.ToString() ); }
		}
	} // end class StanzaError
} // namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
