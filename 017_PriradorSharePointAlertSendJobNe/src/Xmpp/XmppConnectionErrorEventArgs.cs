/*
 * Carries the exception that a connection reports through its Error event.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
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
