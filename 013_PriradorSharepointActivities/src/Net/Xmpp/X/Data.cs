/*
 * Wraps a jabber:x:data form element. Its type attribute is exposed as a DataFormType value, its
 * title and instructions children as plain text, and its field children as a node list.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.X
{
	// http://xmpp.org/extensions/xep-0004.html#usecases
	public class Data : XmppElement
	{
		public const string TagName = "x";

		public Data(XmppDocument xmppDocument)
			: base("x", "jabber:x:data", xmppDocument)
		{}

		public DataFormType FormType
		{
			get 
			{
				// When no type is given, the type is “form”, which in fact means that a real form was not provided.
				if (GetAttribute("type") == string.Empty)
					return DataFormType.None;

				// Enum.Parse ignores case here, so attribute text that differs from a member name
				// only in case still parses. Text that matches no DataFormType member makes it
				// throw ArgumentException. The setter always writes the lowercase member name
				// back.
				return (DataFormType)Enum.Parse(typeof(DataFormType), this.GetAttribute("type"), true);
			}
			set { SetAttribute("type", value.ToString().ToLower()); }
		}

		public string Title
		{
			get { return GetChildNodeInnerText("title", "jabber:x:data"); }
			set { SetChildNodeInnerText("title", "jabber:x:data", value); }
		}

		public string Instructions
		{
			get { return GetChildNodeInnerText("instructions", "jabber:x:data"); }
			set { SetChildNodeInnerText("instructions", "jabber:x:data", value); }
		}

		// <field/>
		public System.Xml.XmlNodeList FieldItems
		{
			get
			{
				System.Xml.XmlNamespaceManager nsMgr = new System.Xml.XmlNamespaceManager(this.OwnerDocument.NameTable);
				nsMgr.AddNamespace("r", "jabber:x:data");
				// The r prefix exists only inside this query. Only direct field children in
				// jabber:x:data match; fields in other namespaces or nested deeper are not
				// returned.
				return this.SelectNodes("r:field", nsMgr);
			}
		}
	}
}
