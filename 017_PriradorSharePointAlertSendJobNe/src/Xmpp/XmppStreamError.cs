using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
	/// <summary>
	/// A wrapper around a stream error.
	/// </summary>
	/// <remarks>
	/// <para>This element in XMPP describes the stream error condition.
	/// For example, if the server detects an invalid packet from a
	/// client, it will send a error element including the corresponding
	/// ErrorCondition.</para>
	/// <para>See RFC3920 4.7.1 for a full list of error conditions.</para>
	/// </remarks>
	public class XmppStreamError : XmppElement
	{
		/// <summary>
		/// The tag name for this this element.
		/// </summary>
		public const string TagName = "error";
		
		public XmppStreamError(XmppDocument doc) : base("error", "http://etherx.jabber.org/streams", doc)
		{
			
		}

		// ---
		// Helpers
		// ---

		protected XmlNode GetConditionNode()
		{
			// A child counts as the condition only if it is in the streams-error namespace and its
			// name is a known condition. The "text" element shares that namespace but is not a
			// condition name, so it is skipped.
			foreach(XmlNode node in ChildNodes)
			{
				if(node.NamespaceURI == "urn:ietf:params:xml:ns:xmpp-streams" && XmppElementUtil.CanGetStreamErrorCondition(node.Name))
				{
					return node;
				}
			}
			
			return null;
		}

		protected XmlNode GetTextNode()
		{
			return SelectChildNode("text", "urn:ietf:params:xml:ns:xmpp-streams");
		}
		
		// ---
		// Properties
		// ---
		
		/// <summary>
		/// An error code associated with the error.
		/// </summary>
		public XmppStreamErrorCondition Condition
		{
			get
			{
				XmlNode node = GetConditionNode();

				// A missing or unrecognised condition element reads as UndefinedCondition rather
				// than null.
				if(node == null)
				{
					// undefined-condition no element found
					return XmppStreamErrorCondition.UndefinedCondition;
				}

				return XmppElementUtil.GetStreamErrorCondition(node.Name);
			}
			set
			{
				XmlNode conditionNode = GetConditionNode();

				if(conditionNode != null)
				{
					XmppStreamErrorCondition currentCondition
						= XmppElementUtil.GetStreamErrorCondition(conditionNode.Name);

					// Setting the condition it already has leaves the XML untouched.
					if(currentCondition == value)
					{
						return;
					}

					// Only one condition element is kept: the old one is removed before the new
					// one is added.
					RemoveChild(conditionNode);
				}

				XmlNode newConditionNode = OwnerDocument.CreateElement(XmppElementUtil.GetString(value),
					"urn:ietf:params:xml:ns:xmpp-streams");
				// The condition is placed before any text element, so the condition comes first
				// among the error's children.
				XmlNode refNode = GetTextNode();

				if(refNode != null)
				{
					InsertBefore(newConditionNode, refNode);
				}
				else
				{
					AppendChild(newConditionNode);
				}
			}
		}
		
		/// <summary>
		/// A descriptive error message.
		/// </summary>
		public string Text
		{
			get
			{
				XmlNode textNode = GetTextNode();
				
				if (textNode != null)
				{
					return textNode.InnerText;
				}
				
				return null;
			}
			set
			{
				XmlNode textNode = GetTextNode();
				
				if (textNode != null)
				{
					// Assigning null removes the text element entirely instead of leaving it
					// empty.
					if (value != null)
					{
						textNode.InnerText = value;
					}
					else
					{
						RemoveChild(textNode);
					}
				}
				else
				{
					if (value != null)
					{
						textNode = OwnerDocument.CreateElement("text", "urn:ietf:params:xml:ns:xmpp-streams");
						textNode.InnerText = value;
						AppendChild(textNode);
					}
				}
			}
		}
	}
}
