namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
	/// <summary>
	/// This is the Bind class, which represents a bind element. 
	/// </summary>
	/// <remarks>
	/// The bind element is used when resource binding is done, that is JID&lt;-&gt;Client binding. 
	/// The bind element is defined on the following Namespace: "urn:ietf:params:xml:ns:xmpp-bind". 
	/// The element can consist's of an empty node (E.g.: bind/), or a bind node with a Jid or/and 
	/// Resource subnode. 
	///  
	/// The Resource subnode is used when client requests a new JID&lt;-&gt;Client binding, 
	/// the Jid node is used when the server is bound a resource. 
	/// </remarks>
	/// <example>
	/// Example of the Bind element:
	/// <code>
	/// <bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'>
	///    <resource>someresource</resource>
	/// </bind>
	/// </code>
	/// </example>
	public class Bind : XmppElement
	{
		public const string TagName = "bind";

		/// <summary>
		/// </summary>
		public Bind(XmppDocument ownerDocument) : base("bind", "urn:ietf:params:xml:ns:xmpp-bind", ownerDocument)
		{}


		/// <summary>
		/// The Resource property represents the resource child of the bind element. The string value of 
		/// this property is the resource identifier. 
		/// </summary> 
		public string Resource
		{
			get
			{
				// The lookup uses the bind namespace, so a resource child in any other namespace
				// is not seen.
				return GetChildNodeInnerText("resource", this.NamespaceURI);
			}
			set
			{
				SetChildNodeInnerText("resource", this.NamespaceURI, value);
			}
		}

		/// <summary>
		/// The Jid property represents the jid child of the bind element. The string value of 
		/// this property is the jid identifier. 
		/// </summary> 
		public string Jid
		{
			get
			{
				return GetChildNodeInnerText("jid", this.NamespaceURI);
			}
			set
			{
				// Setting null removes the jid child, and setting a value creates the child when
				// it is missing. Resource follows the same rule.
				SetChildNodeInnerText("jid", this.NamespaceURI, value);
			}
		}
	}
}
