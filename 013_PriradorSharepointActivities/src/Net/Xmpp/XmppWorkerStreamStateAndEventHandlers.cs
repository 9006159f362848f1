/*
 * States of a worker stream, plus the handler signatures for its open, new-element and error
 * events.
 */
using System.Net.Sockets;

namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
	public enum XmppWorkerStreamState
	{
		Init,
		Bind,
		Open,
		Closed
	}

	public delegate void OpenStreamEventHandler( XmppWorkerStream sender, XmppWorkerStreamEventArgs args );
	/// <summary>
	/// Same signature as OpenStreamEventHandler, so one method can serve both.
	/// </summary>
	public delegate void NewElementEventHandler( XmppWorkerStream sender, XmppWorkerStreamEventArgs args );
    /// <summary>
    /// Unlike the two above, the sender here is typed as object.
    /// </summary>
    public delegate void XmppWorkerStreamErrorEventHandler( object sender, XmppWorkerStreamErrorEventArgs args );
}
