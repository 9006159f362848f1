/*
 * Holds the settings for one XMPP login: the Jid, password, resource and client language. Setters
 * assign without checks. The resource and password start as empty strings and the language starts
 * as "en".
 */
using Prirador.SharePoint.AlertSendJob.Net.Xmpp;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public class XmppAccount
    {
        private Jid _jid;
        private string _language;
        private string _resource = string.Empty;
        private string _password = string.Empty;

        public XmppAccount()
          : base()
        {
            // Set in the constructor, so a new account reports "en" until it is changed.
            ClientLanguage = "en";
        }

        public Jid Jid
        {
            get { return _jid; }
            set { _jid = value; }
        }

        public string ClientLanguage
        {
            get { return _language; }
            set { _language = value; }
        }

        public string Resource
        {
            get { return _resource; }
            set { _resource = value; }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }
    } // end class XmppAccount
} // namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
