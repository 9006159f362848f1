/*
 * Wraps an XEP-0004 data form element in the jabber:x:data namespace. Its type attribute, title
 * and instructions are read and written through the XmppElement helpers. Its field children are
 * exposed as a node query, so nothing is cached between calls.
 */
using System;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
	#region Data

	/// <summary>
	/// Implements XEP-0004 Data Forms.
	/// </summary>
	/// <remarks>http://www.xmpp.org/extensions/xep-0004.html</remarks>
	public class Data : XmppElement
	{
		#region Fields

		public new const string TagName = "x";

		#endregion

		#region Constructors

		public Data(XmppDocument doc) :
			base(TagName, "jabber:x:data", doc)
		{
		}

		#endregion

		#region Properties

		public DataFormType FormType
		{
			get
			{
				// An empty type attribute maps to None. Any other text is matched to a
				// DataFormType member name ignoring case, and text that matches no member makes
				// Enum.Parse throw.
				if (GetAttribute("type") == String.Empty)
				{
					return DataFormType.None;
				}
				else
				{
					return (DataFormType)Enum.Parse(typeof(DataFormType), GetAttribute("type"), true);
				}
			}
			set
			{
				// The member name is lowercased, so setting None writes "none" rather than
				// removing the attribute.
				SetAttribute("type", value.ToString().ToLower());
			}
		}

		public string Title
		{
			get
			{
				return GetChildNodeInnerText("title", "jabber:x:data");
			}
			set
			{
				SetChildNodeInnerText("title", "jabber:x:data", value);
			}
		}

		public string Instructions
		{
			get
			{
				return GetChildNodeInnerText("instructions", "jabber:x:data");
			}
			set
			{
				SetChildNodeInnerText("instructions", "jabber:x:data", value);
			}
		}

		public XmlNodeList FieldItems
		{
			get
			{
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(OwnerDocument.NameTable);
				nsmgr.AddNamespace("r", "jabber:x:data");
				return SelectNodes("r:field", nsmgr);
			}
		}

		#endregion
	}

	#endregion
}
