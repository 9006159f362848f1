/*
 * Pairs the state a connection moved to with the state it left. XmppConnection raises it only when
 * the two differ.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp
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
