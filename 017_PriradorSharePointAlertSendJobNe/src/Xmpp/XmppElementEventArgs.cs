/*
 * Carries an XMPP element for the connection's unknown-element event. The property is settable, so
 * the element can be replaced after construction.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public class XmppElementEventArgs : EventArgs
    {
        private XmppElement m_xmppElement;
        public XmppElement XmppElement 
        {
            get { return m_xmppElement; }
            set { m_xmppElement = value; }
        }
        
        public XmppElementEventArgs(XmppElement element)
        {
            this.XmppElement = element;
        }
    }
}
