/*
 * Reads and edits an error child of a stanza in the document's stream namespace. The type and
 * legacy code are attributes, while the condition and the readable text are child elements in the
 * stanzas namespace. The condition is whichever child's name XmppElementUtil recognises, and the
 * text is the child named text. The Condition setter replaces rather than adds and keeps the
 * condition before the text element, so at most one recognised condition is managed.
 */
using System;
using System.Text;
using System.Xml;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
	/// <summary>
	/// 
	/// </summary>
	public class StanzaError : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "error";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public StanzaError(XmppDocument doc)
			: base(TagName, doc.StreamElement.StreamTypeName, doc)
		{
		}


		/// <summary>
		/// 
		/// </summary>
		public StanzaErrorType ErrorType
		{
			get
			{
				return XmppElementUtil.GetStanzaErrorType(GetAttribute("type"));
			}
			set
			{
				// Values with no string form are rejected up front, so an unmapped enum value
				// never reaches the attribute.
				if (XmppElementUtil.CanGetString(value) == false)
				{
					throw new ArgumentOutOfRangeException();
				}

				SetAttribute("type", XmppElementUtil.GetString(value));
			}
		}


		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		protected XmlNode GetConditionNode()
		{
			foreach (XmlNode node in ChildNodes)
			{
				// The first child in the stanzas namespace whose name maps to a known condition
				// wins; the text child and unknown elements are skipped.
				if (node.NamespaceURI == "urn:ietf:params:xml:ns:xmpp-stanzas" && XmppElementUtil.CanGetStanzaErrorCondition(node.Name))
				{
					return node;
				}
			}

			return null;	// Don't found.
		}


		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		protected XmlNode GetTextNode()
		{
			return SelectChildNode("text", "urn:ietf:params:xml:ns:xmpp-stanzas");
		}


		/// <summary>
		/// 
		/// </summary>
		public StanzaErrorCondition Condition
		{
			get
			{
				// get old node.
				XmlNode oldNode = GetConditionNode();

				// notfound
				if (oldNode == null)
				{
					// With no recognised child the error reads as UndefinedCondition, so a bare
					// error element still yields a value.
					return StanzaErrorCondition.UndefinedCondition;
				}

				// has value
				return XmppElementUtil.GetStanzaErrorCondition(oldNode.Name);
			}
			set
			{
				// get old node.
				XmlNode oldNode = GetConditionNode();

				if (oldNode != null)
				{
					// Is same condition?
					if (XmppElementUtil.GetStanzaErrorCondition(oldNode.Name) == value)
					{
						return;	// not change.
					}

					// remove the old node.
					this.RemoveChild(oldNode);
				}
				
				// create new node.
				XmlNode newNode = this.OwnerDocument.CreateElement(XmppElementUtil.GetString(value), "urn:ietf:params:xml:ns:xmpp-stanzas");

				// find text node.
				XmlNode textNode = GetTextNode();

				if (textNode != null)
				{
					// Keeps the condition ahead of the text: when a text child is present, the new
					// condition is placed before it rather than after.
					this.InsertBefore(newNode, textNode);
				}
				else
				{
					this.AppendChild(newNode);
				}
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string Text
		{
			get
			{
				XmlNode node = GetTextNode();

				if (node != null)
				{
					return node.InnerText;
				}

				return null;
			}
			set
			{
				XmlNode node = GetTextNode();

				if (node != null)
				{
					if (value != null)
					{
						node.InnerText = value;
					}
					else
					{
						this.RemoveChild(node);
					}
				}
				else
				{
					if (value != null)
					{
						node = this.OwnerDocument.CreateElement("text", "urn:ietf:params:xml:ns:xmpp-stanzas");
						node.InnerText = value;
						this.AppendChild(node);
					}
				}
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public int LegacyErrorCode
		{
			get
			{
				string s = GetAttribute("code");

				if (s != string.Empty)
				{
					return int.Parse(s);
				}
				else
				{
					return 0;
				}
			}
			set
			{
				SetAttribute("code", value.ToString());
			}
		}
	}
}
