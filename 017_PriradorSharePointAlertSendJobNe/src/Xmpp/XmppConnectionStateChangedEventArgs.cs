/*
 * Carries the previous and new connection state for StateChanged. Note that the constructor takes
 * the previous state first.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public class XmppConnectionStateChangedEventArgs : EventArgs
    {
        public XmppConnectionState State { get; private set; }
        public XmppConnectionState PrevState { get; private set; }

        public XmppConnectionStateChangedEventArgs(XmppConnectionState prevState, XmppConnectionState state)
        {
            State = state;
            PrevState = prevState;
        }
    }
}
