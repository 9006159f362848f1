/*
 * Carries the exception that XmppWorkerStream passes with its Error event; the parameterless
 * constructor leaves Error null.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public class XmppWorkerStreamErrorEventArgs : EventArgs
    {
        private Exception _error;

        public XmppWorkerStreamErrorEventArgs()
        {
        }

        public XmppWorkerStreamErrorEventArgs(Exception error)
        {
            _error = error;
        }

        public Exception Error
        {
            get
            {
                return _error;
            }
        }
    }
}
