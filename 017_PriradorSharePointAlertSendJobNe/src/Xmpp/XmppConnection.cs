/*
 * Runs the client side of an XMPP connection. It opens a TCP socket to a configured host or one
 * found by SRV lookup, sends the stream header, and then drives negotiation from the worker
 * stream's callbacks: STARTTLS, SASL PLAIN (only over TLS), resource binding and session start.
 * State moves forward at each of these steps. Each received chunk is parsed inside the server's
 * stored stream header. Stanzas go first to one-shot callbacks keyed by stanza id and then to the
 * Iq, Message or Presence events. Errors raised while handling an element are reported through
 * Error and end in Close, which also runs when the worker stream fails or closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Xml;
using Prirador.SharePoint.AlertSendJob.Net.Dns;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp.Tls;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public class XmppConnection : IDisposable
    {
        public event EventHandler<XmppConnectionStateChangedEventArgs> StateChanged;
        public event EventHandler<StanzaElementEventArgs> NewIqElement;
        public event EventHandler<StanzaElementEventArgs> NewMessageElement;
        public event EventHandler<StanzaElementEventArgs> NewPresenceElement;
        public event EventHandler<XmppElementEventArgs> NewUnknownElement;
        public event EventHandler<XmppConnectionErrorEventArgs> Error;

        private XmppStreamType _xmppStreamType = XmppStreamType.JabberClient;

        private XmppConnectionSetup _connectionSetup = new XmppConnectionSetup();

        private XmppAccount _account = new XmppAccount();

        private XmppConnectionInfo _connectionInfo = new XmppConnectionInfo();

        private Jid _jid;

        public XmppConnection()
        {
            // A new connection starts Disconnected without going through SetConnectionState, so no
            // StateChanged event fires here.
            State = XmppConnectionState.Disconnected;
        }

        /// <summary>
        /// State changes only through SetConnectionState, which raises StateChanged on a real
        /// change.
        /// </summary>
        public XmppConnectionState State { get; private set; }
        public XmppStreamType XmppStreamType { get { return _xmppStreamType; } set { _xmppStreamType = value; } }
        /// <summary>
        /// Stays null until the server answers the resource bind request; it then holds the full
        /// JID assigned by the server.
        /// </summary>
        public Jid Jid { get { return _jid; } protected set { _jid = value; } }
        /// <summary>
        /// SRV lookup results are written into this object, so a replacement only takes effect if
        /// it is assigned before Open.
        /// </summary>
        public XmppConnectionSetup ConnectionSetup { get { return _connectionSetup; } set { _connectionSetup = value; } }
        public XmppAccount Account { get { return _account; } set { _account = value; } }
        public XmppConnectionInfo ConnectionInfo { get { return _connectionInfo; } }
        /// <summary>
        /// Null before Open and after Close; SendRequest, BeginSendRequest and EndSendRequest
        /// dereference it directly.
        /// </summary>
        public XmppWorkerStream WorkerStream { get; protected set; }

        /// <summary>
        /// The server's opening stream tag, as received. Each incoming element is parsed inside it
        /// so the prefixes declared there resolve. It is emptied at every stream restart.
        /// </summary>
        protected string ServerStreamPrefix { get; set; }
        private const string XmppEndStreamTag = "</stream:stream>";
        /// <summary>
        /// Prefixed to the JID domain to form the SRV query, e.g. domain example.com gives
        /// "_xmpp-client._tcp.example.com".
        /// </summary>
        private const string XmppConnectionPrefix = "_xmpp-client._tcp.";

        protected void SetConnectionState(XmppConnectionState state)
        {
            var prevState = State;
            State = state;

            // Setting the same state again raises nothing; for example, a second Close on a
            // connection that is already Disconnected is silent.
            if (state != prevState)
            {
                OnStateChanged(prevState, state);
            }
        }

        public void Open()
        {
            // Connecting is reported before the socket opens, so on failure listeners see
            // Connecting followed by Disconnected.
            SetConnectionState(XmppConnectionState.Connecting);

            try
            {
                CreateXmppWorkerStream();

                InternalSendOpenStream();

                // The header is sent and Connected is reported before WorkerStream.Bind is called.
                SetConnectionState(XmppConnectionState.Connected);
                WorkerStream.Bind();
            }
            catch
            {
                // Any failure in the socket, stream creation or header send reverts the state and
                // rethrows to the caller.
                SetConnectionState(XmppConnectionState.Disconnected);
                throw;
            }
        }

        public void Close()
        {
            try
            {
                try
                {
                    // Close can run more than once. Without a worker stream it only sets
                    // Disconnected.
                    if (WorkerStream != null)
                    {
                        // The end tag is sent only while the worker stream is in the Bind state.
                        // Errors from sending or closing are traced and swallowed, so the finally
                        // block still sets Disconnected.
                        if (WorkerStream.StreamState == XmppWorkerStreamState.Bind)
                        {
                            InternalSendEndStream();
                        }
                        WorkerStream.Close();
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }
            }
            finally
            {
                SetConnectionState(XmppConnectionState.Disconnected);
                WorkerStream = null;
            }
        }

        public void SendRequest(XmppStream request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // Only the request's children are sent. The wrapper stream element built by
            // CreateRequest never goes on the wire.
            WorkerStream.Send(request.InnerXml);
        }

        public IAsyncResult BeginSendRequest(XmppStream request, AsyncCallback callback, object state)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            return WorkerStream.BeginSend(request.InnerXml, callback, state);
        }

        public void EndSendRequest(IAsyncResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            // Expects the IAsyncResult returned by BeginSendRequest on the same worker stream.
            WorkerStream.EndSend(result);
        }

        private void InternalSendOpenStream()
        {
            string startStreamXml = InternalCreateOpenStreamXml();
            // The header is sent at Open and again after each stream restart (TLS proceed and SASL
            // success).
            WorkerStream.Send(startStreamXml);
        }

        private void InternalSendEndStream()
        {
            WorkerStream.Send(XmppEndStreamTag);
        }

        private string InternalCreateOpenStreamXml()
        {
            // With domain example.com and language en this yields to="example.com" and
            // xml:lang="en".
            return string.Format(
                "<?xml version=\"1.0\"?>" + Environment.NewLine +
                "<stream:stream xmlns:stream=\"http://etherx.jabber.org/streams\" version=\"1.0\" xmlns=\"jabber:client\" to=\"{0}\" xmlns:xml=\"http://www.w3.org/XML/1998/namespace\" xml:lang=\"{1}\">",
                Account.Jid.Domain, Account.ClientLanguage);
        }

        private void CreateXmppWorkerStream()
        {
            Socket socket = OpenSocketConnection();

            // The true argument makes the NetworkStream own the socket, so closing the stream also
            // closes the socket.
            WorkerStream = new XmppWorkerStream(new NetworkStream(socket, true));
            // Handlers are attached before Open sends the header and calls Bind, so no reply can
            // arrive unhandled.
            WorkerStream.CloseStream += OnWorkerStreamCloseStream;
            WorkerStream.Error += OnWorkerStreamError;
            WorkerStream.NewElement += OnWorkerStreamNewElement;
            WorkerStream.OpenStream += OnWorkerStreamOpenStream;
            WorkerStream.StateChanged += OnWorkerStreamStateChanged;
        }

        protected string ResolveServerHost()
        {
            string hostName;
            // A configured Host is used as is. Otherwise a successful SRV lookup writes Host and
            // Port into ConnectionSetup, so a later Open skips the lookup.
            if (string.IsNullOrEmpty(ConnectionSetup.Host))
            {
                if (!ResolveHostByJidDomain())
                {
                    // If the lookup fails, the JID domain is dialled on the current Port, 5222
                    // unless it was set otherwise.
                    hostName = Account.Jid.Domain;
                }
                else
                {
                    hostName = ConnectionSetup.Host;
                }
            }
            else
            {
                hostName = ConnectionSetup.Host;
            }
            return hostName;
        }

        private bool ResolveHostByJidDomain()
        {
            try
            {
                string[] dnsServerAddresses = IPConfigurationInformation.DnsServers;
                // Only the first DNS server is queried; when that entry is empty the lookup is
                // skipped.
                if (dnsServerAddresses[0] == "")
                {
                    return false;
                }

                System.Net.IPAddress dnsServerIp = System.Net.IPAddress.Parse(dnsServerAddresses[0]);
            
                string query = XmppConnectionPrefix + Account.Jid.Domain;
                SRVRecord[] resolvedSrvRecords = Resolver.SRVLookup(query, dnsServerIp);

                if (resolvedSrvRecords != null && resolvedSrvRecords.Length > 0)
                {
                    SRVRecord srvRecord = SelectPriorityServiceRecord(resolvedSrvRecords);
                    if (srvRecord != null)
                    {
                        ConnectionSetup.Port = srvRecord.Port;
                        ConnectionSetup.Host = srvRecord.Target;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception during the lookup is traced and treated as a failed lookup, so the
                // caller falls back to the JID domain.
                Trace.WriteLine(ex.ToString(), "ResolveHostByJidDomain");
            }
            return false;
        }

        /// <summary>
        /// Picks one record following SRV rules: the lowest Priority value wins, and ties are
        /// broken by a weighted random draw.
        /// </summary>
        private SRVRecord SelectPriorityServiceRecord(SRVRecord[] srvRecords)
        {
            SRVRecord resultRecord = null;
            int weightSum = 0;
            List<SRVRecord> recordsPriority = new List<SRVRecord>();
            // Select records with highest priority
            if (srvRecords != null && srvRecords.Length > 0)
            {
                foreach (SRVRecord srvRecord in srvRecords)
                {
                    if (resultRecord == null)
                    {
                        resultRecord = srvRecord;
                        recordsPriority.Add(resultRecord);
                        weightSum = resultRecord.Weight;
                    }
                    else
                    {
                        // Equal priority joins the candidate list. A lower value replaces the
                        // list. The scan stops at the first larger value: priorities 10, 10, 20
                        // keep the first two records and never look past the 20.
                        if (srvRecord.Priority == resultRecord.Priority)
                        {
                            recordsPriority.Add(srvRecord);
                            weightSum += srvRecord.Weight;
                        }
                        else if (srvRecord.Priority < resultRecord.Priority)
                        {
                            recordsPriority.Clear();
                            resultRecord = srvRecord;
                            recordsPriority.Add(resultRecord);
                            weightSum = resultRecord.Weight;
                        }
                        else if (srvRecord.Priority > resultRecord.Priority)
                        {
                            break;
                        }
                    }
                }
            }
            // Jid domain weighted random SRV records selection by weight
            if (recordsPriority.Count > 1)
            {
                if (weightSum > 0)
                {
                    Random random = new Random();
                    // Example: weights 10 and 30 give weightSum 40 and a draw in 1..40. A draw of
                    // 1–10 picks the first record and 11–40 the second. Records with weight 0 are
                    // never picked here.
                    int selectWeight = random.Next(1, weightSum + 1);
                    int curValue = 0;
                    foreach (SRVRecord srvRecord in recordsPriority)
                    {
                        if (selectWeight > curValue && selectWeight <= curValue + srvRecord.Weight)
                        {
                            resultRecord = srvRecord;
                            break;
                        }
                        else
                        {
                            curValue += srvRecord.Weight;
                        }
                    }
                }
                else
                {
                    var random = new Random();
                    // When all candidates have weight 0, one is chosen with equal chance.
                    int selectIndex = random.Next(recordsPriority.Count);
                    resultRecord = recordsPriority[selectIndex];
                }
            }
            // A single candidate is returned unchanged; an empty or null array gives null.
            return resultRecord;
        }

        protected virtual Socket OpenSocketConnection()
        {
            string hostName = ResolveServerHost();
            // Only IPv4 is used: the first InterNetwork address returned by DNS, or null if there
            // is none.
            System.Net.IPAddress ipv4Address = ResolveHostAddress(hostName);
            Socket socket = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // The port is ConnectionSetup.Port, which may have been replaced by the SRV record.
            socket.Connect(new System.Net.IPEndPoint(ipv4Address, ConnectionSetup.Port));
            return socket;
        }

        private System.Net.IPAddress ResolveHostAddress(string hostName)
        {
            System.Net.IPAddress[] addressList = System.Net.Dns.GetHostAddresses(hostName);
            {
                foreach (System.Net.IPAddress address in addressList)
                {
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return address;
                    }
                }
            }
            return null;
        }

        private void OnWorkerStreamStateChanged(object sender, EventArgs e)
        {
            Trace.WriteLine("OnWorkerStreamStateChanged");
        }

        private void OnWorkerStreamOpenStream(XmppWorkerStream sender, XmppWorkerStreamEventArgs e)
        {
            // The stored header is what later chunks are parsed inside.
            ServerStreamPrefix = e.XmlChunk;
            Trace.WriteLine("OnWorkerStreamOpenStream: ", e.XmlChunk);
        }

        private void OnWorkerStreamNewElement(XmppWorkerStream sender, XmppWorkerStreamEventArgs e)
        {
            try
            {
                var newElement = new XmppDocument();
                // A fresh document is loaded from the stored header plus the end tag, and the
                // chunk is then set as the stream's inner XML. This lets the server's namespace
                // declarations apply, and XmppDocument.CreateElement yields typed nodes for the
                // checks below.
                newElement.LoadXml(ServerStreamPrefix + XmppEndStreamTag);
                newElement.StreamElement.InnerXml = e.XmlChunk;

                if (newElement.StreamElement.XmppCommand is XmppStreamFeatures)
                {
                    var streamFeaturesElement = (XmppStreamFeatures)newElement.StreamElement.XmppCommand;
                    ProcessStreamFeatures(sender, streamFeaturesElement);
                }
                else if (newElement.StreamElement.XmppCommand is Proceed)
                {
                    ProcessTlsProceed(sender);
                }
                else if (newElement.StreamElement.XmppCommand is Success)
                {
                    // SASL success restarts the stream: the stored header is cleared, the parser
                    // is reset and a new header is sent. The features the server sends next lead
                    // to resource binding.
                    SetConnectionState(XmppConnectionState.Authenticated);
                    ServerStreamPrefix = string.Empty;
                    sender.ResetParser();
                    // Send Open Stream
                    InternalSendOpenStream();
                }
                else if (newElement.StreamElement.XmppCommand is Sasl.Failure)
                {
                    Sasl.Failure failureElement = (Sasl.Failure)newElement.StreamElement.XmppCommand;
                    // Thrown here so that the catch below reports it through Error and closes the
                    // connection.
                    throw new SaslFailureException(failureElement.Condition);
                }
                else if (newElement.StreamElement.XmppCommand is Stanza)
                {
                    Stanza nextStanza = (Stanza)newElement.StreamElement.XmppCommand;
                    ProcessStanza(sender, nextStanza);
                }
                else
                {
                    ProcessUnknownElement(newElement.StreamElement.XmppCommand);
                }
            }
            catch (Exception ex)
            {
                // Also catches exceptions thrown by result callbacks and event handlers reached
                // through ProcessStanza, e.g. a bind or session error.
                Trace.WriteLine(ex.ToString());
                OnError(ex);
                Close();
            }
        }

        private void ProcessStanza(XmppWorkerStream sender, Stanza stanza)
        {
            // Id callbacks run before the typed events, and they still run for a stanza type that
            // then throws NotSupportedException.
            Dispatch(stanza.Id, stanza);

            if (stanza is Iq)
            {
                OnNewIqElement(stanza);
                return;
            }
            if (stanza is Message)
            {
                OnNewMessageElement(stanza);
                return;
            }
            if (stanza is Presence)
            {
                OnNewPresenceElement(stanza);
                return;
            }
            throw new NotSupportedException("Not supported stanza type: " + stanza.GetType().ToString());
        }

        /// <summary>
        /// Maps a stanza id to the callbacks waiting for the reply with that id. Each list fires
        /// once and is then removed.
        /// </summary>
        private Dictionary<string, List<EventHandler<StanzaElementEventArgs>>> _waitAnswerRequests
            = new Dictionary<string, List<EventHandler<StanzaElementEventArgs>>>();

        public void RegisterResultCallback(string id, EventHandler<StanzaElementEventArgs> callback)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }
            
            // Registering the same id again appends, and every registered callback is called when
            // the reply arrives.
            if (!_waitAnswerRequests.ContainsKey(id))
            {
                _waitAnswerRequests.Add(id, new List<EventHandler<StanzaElementEventArgs>>());
            }
            _waitAnswerRequests[id].Add(callback);
        }

        public void RegisterResultCallback(Stanza stanza, EventHandler<StanzaElementEventArgs> callback)
        {
            if (stanza == null)
            {
                throw new ArgumentNullException("stanza");
            }
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }
            RegisterResultCallback(stanza.Id, callback);
        }

        public void RegisterResultCallback(XmppStream request, EventHandler<StanzaElementEventArgs> callback)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }
            
            foreach (XmlNode chldNode in request.ChildNodes)
            {
                var childStanza = chldNode as Stanza;
                if (childStanza != null)
                {
                    // Stanzas of type "result" are already replies, so only the other child
                    // stanzas register for an answer.
                    if (childStanza.Type != "result")
                    {
                        RegisterResultCallback(childStanza.Id, callback);
                    }
                }
            }
        }

        private void Dispatch(string dispatch, Stanza stanza)
        {
            if (stanza == null)
            {
                throw new ArgumentNullException("stanza");
            }

            // A stanza without an id never matches a waiting callback.
            if (string.IsNullOrEmpty(dispatch))
            {
                return;
            }

            if (_waitAnswerRequests.ContainsKey(dispatch))
            {
                List<EventHandler<StanzaElementEventArgs>> resultCallbacks = _waitAnswerRequests[dispatch];
                foreach (EventHandler<StanzaElementEventArgs> resultCallback in resultCallbacks)
                {
                    resultCallback(this, new StanzaElementEventArgs(stanza));
                }
                // The entry is removed after all its callbacks have run, so each registration
                // fires at most once.
                _waitAnswerRequests.Remove(dispatch);
            }
        }

        /// <summary>
        /// The parser and stored header are reset before the TLS handshake, because the stream
        /// restarts over the encrypted channel. The handshake uses the JID domain as the target
        /// name, the name the server's certificate carries, whatever host or SRV target was dialled.
        /// </summary>
        private void ProcessTlsProceed(XmppWorkerStream workerStream)
        {
            ServerStreamPrefix = string.Empty;
            workerStream.ResetParser();
            string targetHost = Account.Jid.Domain;
            workerStream.AuthenticateAsClient(targetHost);
            InternalSendOpenStream();
        }

        private void ProcessStreamFeatures(XmppWorkerStream workerStream, XmppStreamFeatures streamFeatures)
        {
            var tlsElement = (StartTls)streamFeatures.SelectChildNode("starttls", "urn:ietf:params:xml:ns:xmpp-tls");
            var saslMechnismsElement = (Mechanisms)streamFeatures.SelectChildNode("mechanisms", "urn:ietf:params:xml:ns:xmpp-sasl");
            var bindElement = (Bind)streamFeatures.SelectChildNode("bind", "urn:ietf:params:xml:ns:xmpp-bind");

            // STARTTLS is chosen first while the session is not encrypted. SASL is handled only
            // once TLS is up, and binding only in a feature set that offers neither. The server's
            // proceed reply arrives as a Proceed element.
            if (tlsElement != null
                && !workerStream.IsTlsSession)
            {
                XmppStream request = CreateRequest();
                var startTlsElement = (StartTls)request.AddElement("starttls", "urn:ietf:params:xml:ns:xmpp-tls");
                SendRequest(request);
            }
            else if (saslMechnismsElement != null)
            {
                // Authenticating is reported before the TLS check, so a plain-text failure follows
                // that state change.
                SetConnectionState(XmppConnectionState.Authenticating);
                if (!workerStream.IsTlsSession)
                {
                    throw new XmppException("Encrypted connection is required for authentication.");
                }
                // PLAIN is the only mechanism this class can use; any other offer throws.
                if (saslMechnismsElement.ContainsMechanism("PLAIN"))
                {
                    ProcessSaslPlainMech(workerStream);
                }
                else
                {
                    throw new XmppException("Could not find supported auth mechanism.");
                }
            }
            else if (bindElement != null)
            {
                ProcessResourceBind(workerStream);
            }
        }

        public XmppStream CreateRequest()
        {
            var result = new XmppDocument();
            // Each call builds a new document wrapped in the client's own header and end tag and
            // returns its stream element for callers to add children to.
            result.LoadXml(InternalCreateOpenStreamXml() + XmppEndStreamTag);
            return result.StreamElement;
        }

        private void ProcessResourceBind(XmppWorkerStream sender)
        {
            SetConnectionState(XmppConnectionState.Binding);

            XmppStream request = CreateRequest();

            Iq iqElement = (Iq)request.AddElement("iq", "jabber:client");
            // The "N" format gives 32 hex digits without hyphens. This id is how the reply is
            // matched in Dispatch.
            iqElement.Id = Guid.NewGuid().ToString("N");
            iqElement.Type = "set";

            Bind bindElement = (Bind)iqElement.AddElement("bind", "urn:ietf:params:xml:ns:xmpp-bind");
            if (!string.IsNullOrEmpty(Account.Resource))
            {
                bindElement.Resource = Account.Resource;
            }
            else
            {
                // A fixed default resource is requested when the account has none.
                bindElement.Resource = "PriradorClient";
            }

            // The callback is registered before sending, so even an immediate reply finds it.
            RegisterResultCallback(iqElement, OnBindResult);
            
            SendRequest(request);
        }

        private void OnBindResult(object sender1, StanzaElementEventArgs e)
        {
            if (e.Stanza.Type == "result")
            {
                // The server-assigned full JID is read from the inner text of the bind child in
                // the reply.
                this.Jid = Jid.Parse(e.Stanza.GetChildNodeInnerText("bind", "urn:ietf:params:xml:ns:xmpp-bind"));
                SetConnectionState(XmppConnectionState.Binded);
                OnResourceBinded();
                return;
            }
            if (e.Stanza.Type == "error")
            {
                // Thrown inside Dispatch and handled by the NewElement catch, which raises Error
                // and closes. Reply types other than result and error are ignored.
                throw new XmppException("Binding error");
            }
        }

        private void OnResourceBinded()
        {
            // A session request follows at once on a successful bind.
            SetConnectionState(XmppConnectionState.StartSession);

            XmppStream request = CreateRequest();

            Iq iqElement = (Iq)request.AddElement("iq", "jabber:client");
            iqElement.Id = Guid.NewGuid().ToString("N");
            iqElement.Type = "set";

            Session sessionElement = (Session)iqElement.AddElement("session", "urn:ietf:params:xml:ns:xmpp-session");

            RegisterResultCallback(iqElement, OnStatsSessionEvent);

            SendRequest(request);
        }

        private void OnStatsSessionEvent(object sender, StanzaElementEventArgs e)
        {
            if (e.Stanza.Type == "result")
            {
                // SessionStarted is the last state of negotiation.
                SetConnectionState(XmppConnectionState.SessionStarted);
                return;
            }
            if (e.Stanza.Type == "error")
            {
                throw new XmppException("Session Started error");
            }
        }

        private void ProcessSaslPlainMech(XmppWorkerStream workerStream)
        {
            var xmppStream = CreateRequest();
            var authElement = (Auth)xmppStream.AddElement("auth", "urn:ietf:params:xml:ns:xmpp-sasl");
            authElement.Mechanism = "PLAIN";
            // The PLAIN message is an empty authorization identity, the JID node as user name and
            // the password, separated by NUL characters.
            authElement.Base64InnerText = string.Format("\x00{0}\x00{1}", Account.Jid.Node, Account.Password);
            SendRequest(xmppStream);
        }

        private void OnWorkerStreamError(object sender, XmppWorkerStreamErrorEventArgs e)
        {
            // Error is raised before Close, so handlers still see the pre-close State and
            // WorkerStream.
            OnError(e.Error);
            Close();
            Trace.WriteLine("OnWorkerStreamError");
        }

        private void OnWorkerStreamCloseStream(XmppWorkerStream sender, XmppWorkerStreamEventArgs e)
        {
            // A stream end from the server closes this connection too, which sets State to
            // Disconnected.
            Close();
            Trace.WriteLine("OnWorkerStreamCloseStream");
        }

        #region Xmpp Events

        protected virtual void OnStateChanged(XmppConnectionState prevState, XmppConnectionState state)
        {
            if (StateChanged != null)
                StateChanged(this, new XmppConnectionStateChangedEventArgs(prevState, state));
        }

        protected virtual void OnError(Exception ex)
        {
            if (Error != null)
                Error(this, new XmppConnectionErrorEventArgs(ex));
        }

        protected virtual void OnNewIqElement(Stanza element)
        {
            if (NewIqElement != null)
                NewIqElement(this, new StanzaElementEventArgs(element));
        }

        protected virtual void OnNewMessageElement(Stanza element)
        {
            if (NewMessageElement != null)
                NewMessageElement(this, new StanzaElementEventArgs(element));
        }

        protected virtual void OnNewPresenceElement(Stanza element)
        {
            if (NewPresenceElement != null)
                NewPresenceElement(this, new StanzaElementEventArgs(element));
        }

        private void ProcessUnknownElement(XmppElement element)
        {
            OnNewUnknownElement(element);
        }

        // Fires when unknown element was received in underlying XMPP stream 
        protected virtual void OnNewUnknownElement(XmppElement element)
        {
            if (NewUnknownElement != null)
                NewUnknownElement(this, new XmppElementEventArgs(element));
        }
        #endregion

        public void Dispose()
        {
            // Dispose only closes, so it is harmless after an explicit Close.
            Close();
        }
    }

}
