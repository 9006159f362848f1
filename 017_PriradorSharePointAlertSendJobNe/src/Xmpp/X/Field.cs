/*
 * Wraps one field of an XEP-0004 form in jabber:x:data. The var, type and label attributes and the
 * desc, required and value children are read and written in place. The type attribute is
 * translated to and from FieldType by two matching switches. Repeated value and option children
 * are listed through namespace-qualified queries and appended with AddValue and AddOption.
 */
using System;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
	#region Field
	/// <summary>
	/// Implements Data Forms.
	/// </summary>
	/// <remarks>http://www.xmpp.org/extensions/xep-0004.html</remarks>
	public class Field : XmppElement
	{
		#region Fields

		public new const string TagName = "field";

		#endregion

		#region Constructors

		public Field(XmppDocument doc) :
			base(TagName, "jabber:x:data", doc)
		{
		}

		#endregion

		#region Properties

		public string Var
		{
			get { return GetAttribute("var"); }
			set { SetAttribute("var", value); }
		}

		public FieldType FieldType
		{
			get
			{
				// The match is exact and case-sensitive. "Boolean" or a missing attribute falls to
				// Unknown.
				switch (GetAttribute("type"))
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
						// Unknown and any unlisted FieldType remove the attribute, and the getter
						// then reads Unknown again, so the round trip holds.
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

		public string Description
		{
			get
			{
				return GetChildNodeInnerText("desc", "jabber:x:data");
			}
			set
			{
				SetChildNodeInnerText("desc", "jabber:x:data", value);
			}
		}

		public bool IsRequired
		{
			get
			{
				// Like the flags in Event, required is true when the child exists at all, even
				// with empty text.
				return (GetChildNodeInnerText("required", "jabber:x:data") != null);
			}

			set
			{
				// True writes an empty required child, and false passes null to clear it.
				SetChildNodeInnerText("required", "jabber:x:data", (value ? String.Empty : null));
			}
		}

		public string FieldValue
		{
			get
			{
				// Reads a single value child's text. Multi-valued fields built with AddValue are
				// read back through ValueItems instead.
				return GetChildNodeInnerText("value", "jabber:x:data");
			}
			set
			{
				SetChildNodeInnerText("value", "jabber:x:data", value);
			}
		}

		public XmlNodeList ValueItems
		{
			get
			{
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(OwnerDocument.NameTable);
				nsmgr.AddNamespace("r", "jabber:x:data");
				// The "r" prefix is bound only for this query, so the XPath matches value children
				// in jabber:x:data whatever prefix the document itself uses.
				return SelectNodes("r:value", nsmgr);
			}
		}

		public Value AddValue(string value)
		{
			// The cast needs AddElement to return a Value for this tag and namespace, otherwise it
			// throws InvalidCastException.
			Value v = (Value)AddElement("value", "jabber:x:data");
			v.InnerText = value;

			return v;
		}

		public XmlNodeList OptionItems
		{
			get
			{
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(OwnerDocument.NameTable);
				nsmgr.AddNamespace("r", "jabber:x:data");
				return SelectNodes("r:option", nsmgr);
			}
		}

		public Option AddOption(string label, string value)
		{
			// The label goes into the option's attribute and the value into its own value child,
			// as Option defines them.
			Option o = (Option)AddElement("option", "jabber:x:data");
			o.Label = label;
			o.OptionValue = value;

			return o;
		}

		#endregion
	}
	#endregion
}
