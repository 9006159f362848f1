using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
	/// <summary>
	/// Holds together the tag name, namespace and implementing type
	/// of a registered XmppElement.
	/// </summary>
	public class XmppElementTypeInfo
	{
		private string m_TagName;
		private string m_NamespaceUri;
		private Type m_Type;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="tagName"></param>
		/// <param name="namespaceUri"></param>
		/// <param name="t">type implementing the registered XmppElement</param>
		public XmppElementTypeInfo(string tagName, string namespaceUri, Type t)
		{
			// The key is not stored. It is recomputed from these fields, so changing TagName or
			// NamespaceUri after registration does not move the entry in the collection.
			m_TagName = tagName;
			m_NamespaceUri = namespaceUri;
			m_Type = t;
		}

		/// <summary>
		/// Tag name of the registered XmppElement.
		/// </summary>
		public string TagName
		{
			get { return m_TagName; }
			set {m_TagName = value; }
		}

		/// <summary>
		/// Namespace of the registered XmppElement.
		/// </summary>
		public string NamespaceUri
		{
			get { return m_NamespaceUri; }
			set { m_NamespaceUri = value; }
		}

		/// <summary>
		/// Type implementing the registered XmppElement.
		/// </summary>
		public Type ElementType
		{
			get { return m_Type; }
			set { m_Type = value; }
		}

		/// <summary>
		/// Creates an instance of the en element belonging to the XmppElementTypeInfo
		/// </summary>
		/// <param name="doc"></param>
		/// <returns></returns>
		public XmppElement CreateInstance(XmppDocument doc)
		{
			// Throws if ElementType has no constructor accepting one XmppDocument. The cast throws
			// if the type does not derive from XmppElement.
			return (XmppElement)Activator.CreateInstance(
				ElementType, new object[] { doc });
		}

		/// <summary>
		/// Static function for computing keys of registered XmppElements.
		/// Keys are computed in the format namespace:tagname
		/// </summary>
		/// <param name="TagName"></param>
		/// <param name="NamespaceUri"></param>
		/// <returns></returns>
		public static string GetKey(string TagName, string NamespaceUri)
		{
			// The namespace comes first, then the tag: ("proceed",
			// "urn:ietf:params:xml:ns:xmpp-tls") gives "urn:ietf:params:xml:ns:xmpp-tls:proceed".
			return string.Format("{0}:{1}", NamespaceUri, TagName);
		}

		/// <summary>
		/// Returns the unique key of the XmppElementTypeInfo in the format
		/// namespace:tagname
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return XmppElementTypeInfo.GetKey(TagName, NamespaceUri);
		}
	}
}
