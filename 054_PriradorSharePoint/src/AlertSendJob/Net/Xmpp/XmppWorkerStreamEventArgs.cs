/*
 * Carries the raw XML text that XmppWorkerStream passes with its OpenStream, NewElement and
 * CloseStream events.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public class XmppWorkerStreamEventArgs : EventArgs
    {
        private string _xmlChunk;

        public XmppWorkerStreamEventArgs(string xmlChunk)
        {
            _xmlChunk = xmlChunk;
        }

        public string XmlChunk
        {
            get
            {
                return _xmlChunk;
            }
        }
    }
}
