/*
 * Sends a single XMPP chat message and blocks until it is done. Send configures a connection from
 * the properties, opens it and waits on an auto-reset event. The StateChanged handler sends the
 * message and closes the connection once the session starts. It signals the event when the state
 * reaches Disconnected. The Error handler records an exception, which Send rethrows after the
 * wait. The event handle and the error field are the state shared between the calling thread and
 * the handlers.
 */
using System;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp;
using System.Threading;
using System.Net.Sockets;

namespace Prirador.SharePoint.AlertSendJob
{
    class XmppAlertSender
    {
        private string body;

        private string senderJid;

        private string recipientJid;

        private string password;

        private string host;

        private EventWaitHandle completed;

        private Exception error;

        private int port = 5222;

        public string Body
        {
            get
            {
                return this.body;
            }
            set
            {
                this.body = value;
            }
        }

        public string SenderJid
        {
            get
            {
                return this.senderJid;
            }
            set
            {
                this.senderJid = value;
            }
        }

        public string RecipientJid
        {
            get
            {
                return this.recipientJid;
            }
            set
            {
                this.recipientJid = value;
            }
        }

        public string Password
        {
            get
            {
                return this.password;
            }
            set
            {
                this.password = value;
            }
        }

        public string Host
        {
            get
            {
                return this.host;
            }
            set
            {
                this.host = value;
            }
        }

        public int Port
        {
            get
            {
                return this.port;
            }
            set
            {
                this.port = value;
            }
        }

        private EventWaitHandle Completed
        {
            get
            {
                return this.completed;
            }
            set
            {
                this.completed = value;
            }
        }

        private Exception Error
        {
            get
            {
                return this.error;
            }
            set
            {
                this.error = value;
            }
        }

        internal void Send()
        {
            Prirador.SharePoint.AlertSendJob.Net.Xmpp.XmppConnection connection = new XmppConnection();
            // The sender address is parsed here, but the recipient is parsed only when the session
            // starts, so a malformed recipient fails inside the handler instead.
            connection.Account.Jid = Prirador.SharePoint.AlertSendJob.Net.Xmpp.Jid.Parse(this.SenderJid);
            connection.Account.Password = this.Password;
            connection.ConnectionSetup.Host = this.Host;
            // Zero or a negative Port leaves the connection's own port setting untouched; the
            // field starts at 5222.
            if (this.Port > 0)
            {
                connection.ConnectionSetup.Port = this.Port;
            }
            // A new handle is created before the handlers are attached and Open is called, so any
            // early state change has an event to set.
            this.Completed = new EventWaitHandle(false, EventResetMode.AutoReset);
            connection.StateChanged += new EventHandler<XmppConnectionStateChangedEventArgs>(this.OnStateChanged);
            connection.Error += new EventHandler<XmppConnectionErrorEventArgs>(this.OnError);
            connection.Open();
            // Waits at most 180000 ms, three minutes, for the Disconnected signal before giving
            // up.
            if (!this.Completed.WaitOne(180000))
            {
                throw new OperationCanceledException("Send Completed Timeout");
            }
            // A recorded error is reported only after the wait succeeds, wrapped as the inner
            // exception.
            if (this.Error != null)
            {
                throw new OperationCanceledException("Inner Error", this.Error);
            }
        }

        private void OnStateChanged(object sender, XmppConnectionStateChangedEventArgs e)
        {
            Prirador.SharePoint.AlertSendJob.Net.Xmpp.XmppConnection connection = (Prirador.SharePoint.AlertSendJob.Net.Xmpp.XmppConnection)sender;
            if (e.State == XmppConnectionState.SessionStarted)
            {
                Prirador.SharePoint.AlertSendJob.Net.Xmpp.XmppStream request = connection.CreateRequest();
                Message message = (Message)request.AddElement("message", "jabber:client");
                // The "N" format gives 32 hex digits without hyphens.
                message.Id = Guid.NewGuid().ToString("N");
                message.From = connection.Jid;
                message.To = Prirador.SharePoint.AlertSendJob.Net.Xmpp.Jid.Parse(this.RecipientJid);
                message.Type = "chat";
                message.Body = this.Body;
                connection.SendRequest(request);
                // After the handler closes the connection, Send stays blocked until a Disconnected
                // state change arrives.
                connection.Close();
                return;
            }
            if (e.State == XmppConnectionState.Disconnected)
            {
                this.Completed.Set();
            }
        }

        private void OnError(object sender, XmppConnectionErrorEventArgs e)
        {
            // Recording an error does not set Completed, so Send still waits for Disconnected or
            // the timeout.
            this.Error = e.Exception;
        }

    }
}
