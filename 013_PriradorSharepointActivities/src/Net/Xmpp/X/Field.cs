/*
 * Wraps one field element of a jabber:x:data form. Var and Label are plain attributes, while the
 * type attribute is converted to and from FieldType by explicit string tables. The desc, required
 * and value children are read as text, and repeated value and option children are listed or
 * appended. AddValue and AddOption build their children through AddElement and then fill them in
 * through the typed wrappers.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.X
{
	// <field/>
	public class Field : XmppElement
	{
		public const string TagName = "field";

		public Field(XmppDocument xmppDocument)
			: base("field", "jabber:x:data", xmppDocument)
		{ }

		public string Var
		{
			get { return GetAttribute("var"); }
			set { SetAttribute("var", value); }
		}

		public FieldType FieldType
		{
			get 
			{
				// Matching is exact and case-sensitive. A missing attribute or text such as
				// "Boolean" or "text" falls to the default case and yields FieldType.Unknown.
				switch (this.GetAttribute("type"))
				{
					case "boolean":
						return FieldType.Boolean;

					case "fixed":
						return FieldType.Fixed;

					case "hidden":
						return FieldType.Hidden;

					case "jid-multi":
						return FieldType.JidMulti;

					case "jid-single":
						return FieldType.JidSingle;

					case "list-multi":
						return FieldType.ListMulti;

					case "list-single":
						return FieldType.ListSingle;

					case "text-multi":
						return FieldType.TextMulti;

					case "text-private":
						return FieldType.TextPrivate;

					case "text-single":
						return FieldType.TextSingle;

					default:
						return FieldType.Unknown;
				}
			}
			set
			{
				switch (value)
				{
					case FieldType.Boolean:
						SetAttribute("type", "boolean");
						break;

					case FieldType.Fixed:
						SetAttribute("type", "fixed");
						break;

					case FieldType.Hidden:
						SetAttribute("type", "hidden");
						break;

					case FieldType.JidMulti:
						SetAttribute("type", "jid-multi");
						break;

					case FieldType.JidSingle:
						SetAttribute("type", "jid-single");
						break;

					case FieldType.ListMulti:
						SetAttribute("type", "list-multi");
						break;

					case FieldType.ListSingle:
						SetAttribute("type", "list-single");
						break;

					case FieldType.TextMulti:
						SetAttribute("type", "text-multi");
						break;

					case FieldType.TextPrivate:
						SetAttribute("type", "text-private");
						break;

					case FieldType.TextSingle:
						SetAttribute("type", "text-single");
						break;

					default:
						// Unknown and any other unmapped value remove the attribute rather than
						// writing one. Reading it back therefore gives Unknown again.
						RemoveAttribute("type");
						break;
				}
			}
		}

		public string Label
		{
			get { return GetAttribute("label"); }
			set { SetAttribute("label", value); }
		}

		// zero or one: <desc/>
		public string Description
		{
			get { return GetChildNodeInnerText("desc", "jabber:x:data"); }
			set { SetChildNodeInnerText("desc", "jabber:x:data", value); }
		}

		// zero or one: <required/>
		public bool IsRequired
		{
			get { return GetChildNodeInnerText("required", "jabber:x:data") != null; }
			// The required element carries no content, so true stores an empty text child and
			// false passes null. The getter tests only whether the text is non-null.
			set { SetChildNodeInnerText("required", "jabber:x:data", value ? string.Empty : null); }
		}

		// zero or one: <value/>
		public string FieldValue
		{
			// Reads and writes a single value child's text. Multi-valued fields such as list-multi
			// or jid-multi hold several value children; use ValueItems to see all of them.
			get { return GetChildNodeInnerText("value", "jabber:x:data"); }
			set { SetChildNodeInnerText("value", "jabber:x:data", value); }
		}

		// <value/>
		public System.Xml.XmlNodeList ValueItems
		{
			get
			{
				System.Xml.XmlNamespaceManager nsMgr = new System.Xml.XmlNamespaceManager(this.OwnerDocument.NameTable);
				nsMgr.AddNamespace("r", "jabber:x:data");
				return this.SelectNodes("r:value", nsMgr);
			}
		}

		public Value AddValue(string value)
		{
			// The cast assumes AddElement returns a Value for a value element in jabber:x:data. If
			// it returns any other type, an InvalidCastException is thrown before any text is set.
			Value valueElement = (Value)AddElement("value", "jabber:x:data");
			valueElement.InnerText = value;
			return valueElement;
		}

		// <option/>
		public System.Xml.XmlNodeList OptionItems
		{
			get
			{
				System.Xml.XmlNamespaceManager nsMgr = new System.Xml.XmlNamespaceManager(this.OwnerDocument.NameTable);
				nsMgr.AddNamespace("r", "jabber:x:data");
				return this.SelectNodes("r:option", nsMgr);
			}
		}

		public Option AddOption(string label, string value)
		{
			// The label attribute is set first and the nested value child second. Both are set
			// even when null is passed.
			Option valueElement = (Option)AddElement("option", "jabber:x:data");
			valueElement.Label = label;
			valueElement.OptionValue = value;
			return valueElement;
		}
	}
}
