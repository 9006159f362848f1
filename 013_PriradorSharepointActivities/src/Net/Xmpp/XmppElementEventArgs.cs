using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
	/// <summary>
	/// Event data carrying one XmppElement. The public setter allows the element to be replaced
	/// after construction.
	/// </summary>
	public class XmppElementEventArgs : EventArgs
	{
		/// <summary>
		/// The xml element.
		/// </summary>
		private XmppElement _xmppElement;

		/// <summary>
		/// Gets or sets the xml element.
		/// </summary>
		public XmppElement XmppElement
		{
			get { return this._xmppElement; }
			set { this._xmppElement = value; }
		}

		public XmppElementEventArgs(XmppElement element)
		{
			this.XmppElement = element;
		}
	}
}
