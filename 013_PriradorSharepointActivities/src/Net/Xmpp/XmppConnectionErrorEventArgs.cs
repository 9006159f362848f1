/*
 * Carries the exception that XmppConnection reports to its Error subscribers.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
    public class XmppConnectionErrorEventArgs : EventArgs
    {
        public Exception Exception { get; private set; }
        public XmppConnectionErrorEventArgs(Exception ex)
        {
            Exception = ex;
        }
    }
}
