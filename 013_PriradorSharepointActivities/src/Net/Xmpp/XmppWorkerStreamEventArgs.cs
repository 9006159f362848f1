/*
 * Carries the raw XML text of one parsed stream item to event handlers.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
	public class XmppWorkerStreamEventArgs : EventArgs
	{
		string _xmlChunk;

		public XmppWorkerStreamEventArgs(string xmlChunk)
		{
			_xmlChunk = xmlChunk;
		}

		public string XmlChunk { get { return _xmlChunk; } }
	}
}
