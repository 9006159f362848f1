/*
 * Drives one XMPP client connection over TCP. It finds the server host from an explicit setting, a
 * DNS SRV record or the JID domain, then opens an IPv4 socket, wraps it in an XmppWorkerStream and
 * sends the stream header. From then on the worker stream's events drive the negotiation: each
 * reported element is parsed against the server's opening tag and dispatched through STARTTLS,
 * SASL PLAIN authentication, resource binding and session start. The State property and the
 * StateChanged event track each step. Stanzas go first to result callbacks registered for their
 * id, then to the Iq, Message or Presence events, and an exception while handling an element
 * raises Error and closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;

using Prirador.Sharepoint.Activities.Net.Dns;
using Prirador.Sharepoint.Activities.Net.Xmpp.Sasl;
using Prirador.Sharepoint.Activities.Net.Xmpp.Tls;

namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
    public class XmppConnection : IDisposable
    {
        private XmppStreamType mXmppStreamType = XmppStreamType.JabberClient;
        private XmppConnectionSetup mConnectionSetup = new XmppConnectionSetup();
        private XmppAccount mAccount = new XmppAccount();
        private XmppConnectionInfo mConnectionInfo = new XmppConnectionInfo();
        private Jid mSessionJid;
        private XmppWorkerStream mWorkerStream;
        private EventHandler<XmppConnectionStateChangedEventArgs> mStateChangedHandler;
        private EventHandler<StanzaElementEventArgs> mNewIqElementHandler;
        private EventHandler<StanzaElementEventArgs> mNewMessageElementHandler;
        private EventHandler<StanzaElementEventArgs> mNewPresenceElementHandler;
        private EventHandler<XmppElementEventArgs> mNewUnknownElementHandler;
        /// <summary>
        /// Callbacks waiting for a reply, keyed by stanza id. One id can hold several handlers.
        /// ProcessResultCallback invokes them all once when a stanza with that id arrives, then
        /// drops the entry.
        /// </summary>
        private Dictionary<string /*Id*/, List<EventHandler<StanzaElementEventArgs>>> mResultCallbacks 
            = new Dictionary<string, List<EventHandler<StanzaElementEventArgs>>>();
        private EventHandler<XmppConnectionErrorEventArgs> mErrorHandler;
        /// <summary>
        /// Backing field for State. It is written only through the State setter, and after
        /// construction only through SetConnectionState.
        /// </summary>
        private XmppConnectionState mConnectionState;

        public event EventHandler<XmppConnectionStateChangedEventArgs> StateChanged
        {
            add { mStateChangedHandler += value; }
            remove { mStateChangedHandler -= value; }
        }

        public event EventHandler<StanzaElementEventArgs> NewIqElement
        {
            add { mNewIqElementHandler += value; }
            remove { mNewIqElementHandler -= value; }
        }
        public event EventHandler<StanzaElementEventArgs> NewMessageElement
        {
            add { mNewMessageElementHandler += value; }
            remove { mNewMessageElementHandler -= value; }
        }
        public event EventHandler<StanzaElementEventArgs> NewPresenceElement
        {
            add { mNewPresenceElementHandler += value; }
            remove { mNewPresenceElementHandler -= value; }
        }
        public event EventHandler<XmppElementEventArgs> NewUnknownElement
        {
            add { mNewUnknownElementHandler += value; }
            remove { mNewUnknownElementHandler -= value; }
        }

        public event EventHandler<XmppConnectionErrorEventArgs> Error
        {
            add { mErrorHandler += value; }
            remove { mErrorHandler -= value; }
        }

        public XmppConnection()
        {
            // Assigned directly rather than through SetConnectionState, so no StateChanged event
            // is raised during construction.
            State = XmppConnectionState.Disconnected;
        }

        public XmppConnectionState State
        {
            get { return mConnectionState; }
            private set { mConnectionState = value; }
        }

        /// <summary>
        /// Stream type to use for XMPP connection. 
        /// See rfc-3920 4.7. Extensible Streams.
        /// </summary>
        public XmppStreamType XmppStreamType
        {
            get { return mXmppStreamType; }
            set { mXmppStreamType = value; }
        }
        public Jid Jid
        {
            get { return mSessionJid; }
            protected set { mSessionJid = value; }
        }
        
        public XmppConnectionSetup ConnectionSetup
        {
            get { return mConnectionSetup; }
            set { mConnectionSetup = value; }
        }

        public XmppAccount Account
        {
            get { return mAccount; }
            set { mAccount = value; }
        }
        public XmppConnectionInfo ConnectionInfo
        {
            get { return mConnectionInfo; }
        }

        public XmppWorkerStream WorkerStream
        {
            get { return mWorkerStream; }
            protected set { mWorkerStream = value; }
        }

        /// <summary>
        /// Opening stream:stream tag last received from the server. Each incoming chunk is parsed
        /// inside it so that namespace prefixes declared by the server resolve. It is cleared
        /// whenever the stream restarts after TLS or SASL success.
        /// </summary>
        protected string ServerStreamPrefix { get; set; }

        /// <summary>
        /// Raises StateChanged only when the value actually changes. For example, a second Close
        /// while already Disconnected sets the same state and notifies nobody.
        /// </summary>
        protected void SetConnectionState(XmppConnectionState state)
        {
            XmppConnectionState prevState = State;
            State = state;

            if (state != prevState)
            {
                OnStateChanged(prevState, state);
            }
        }

        /// <summary>
        /// Only starts the handshake: it connects, sends the stream header and marks the connection
        /// Connected. Authentication, binding and session start happen later on worker stream
        /// events, so callers should watch StateChanged for SessionStarted. A failure while
        /// connecting resets the state to Disconnected and rethrows.
        /// </summary>
        public void Open()
        {
            SetConnectionState(XmppConnectionState.Connecting);

            try
            {
                InitSocketWorkerStream();

                OpenStream();

                SetConnectionState(XmppConnectionState.Connected);

                WorkerStream.Bind();
            }
            catch
            {
                SetConnectionState(XmppConnectionState.Disconnected);
                throw;
            }
        }
        /// <summary>
        /// Never throws. Errors while closing are written to the trace, and the finally block
        /// always leaves the connection Disconnected with no worker stream. It is also called from
        /// the error and close-stream handlers, so it can run more than once.
        /// </summary>
        public void Close()
        {
            try
            {
                if (WorkerStream != null)
                {
                    // The closing stream tag is sent only while the worker stream is in its Bind
                    // state. In any other state the worker stream is just closed.
                    if (WorkerStream.StreamState == XmppWorkerStreamState.Bind)
                    {
                        CloseStream();
                    }
                    WorkerStream.Close();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
            finally
            {
                SetConnectionState(XmppConnectionState.Disconnected);
                // After this, SendRequest and the other send methods have no stream to write to
                // until Open is called again.
                WorkerStream = null;
            }
        }
        /// <summary>
        /// Sends only the children of the request's stream element, through InnerXml. The
        /// surrounding stream wrapper that CreateRequest builds exists only to declare namespaces.
        /// </summary>
        public void SendRequest(XmppStream request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            WorkerStream.Send(request.InnerXml);
        }
        /// <summary>
        /// Asynchronous form of SendRequest. Complete it with EndSendRequest on the same
        /// connection.
        /// </summary>
        public IAsyncResult BeginSendRequest(XmppStream request, AsyncCallback callback, Object state)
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
            WorkerStream.EndSend(result);
        }
        /// <summary>
        /// Registering twice for the same id adds a second handler rather than replacing the first.
        /// </summary>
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
            if (!mResultCallbacks.ContainsKey(id))
            {
                mResultCallbacks.Add(id, new List<EventHandler<StanzaElementEventArgs>>());
            }
            mResultCallbacks[id].Add(callback);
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
        /// <summary>
        /// Registers the callback for every Stanza child of the request, skipping non-stanza nodes
        /// and stanzas of type result, since a result is itself a reply and gets no answer.
        /// </summary>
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
            foreach (XmlNode child in request.ChildNodes)
            {
                Stanza stanza = child as Stanza;
                if (stanza == null)
                {
                    continue;
                }
                if (stanza.Type != "result") // result stanza has no callback
                {
                    RegisterResultCallback(stanza.Id, callback);
                }
            }
        }

        #region Connection

        /// <summary>
        /// The stream header is sent as a separate chunk with no closing tag, because the server
        /// keeps the stream open. It is sent again after TLS and after SASL success to restart the
        /// stream.
        /// </summary>
        private void OpenStream()
        {
            string xmlChunck = GetStreamOpenRequestXml();

            WorkerStream.Send(xmlChunck);
        }

        private void CloseStream()
        {
            /// 
            /// note: below string must not be broken with TAB's or EOL's
            /// if connected server will dissconnect very fast
            ///
            ///                                           
            string xmlChunck = "</stream:stream>";

            WorkerStream.Send(xmlChunck);
        }

        /// <summary>
        /// Uses the account JID's domain as the to attribute and the account's ClientLanguage as
        /// xml:lang. The default namespace is always jabber:client here.
        /// </summary>
        private string GetStreamOpenRequestXml()
        {
            return string.Format("<?xml version=\"1.0\"?>"
                                  + System.Environment.NewLine +
                                  "<stream:stream xmlns:stream=\"http://etherx.jabber.org/streams\""
                                        + " version=\"1.0\""
                                        + " xmlns=\"jabber:client\""
                                        + " to=\"{0}\""
                                        + " xmlns:xml=\"http://www.w3.org/XML/1998/namespace\""
                                        + " xml:lang=\"{1}\">"
                                        , Account.Jid.Domain
                                        , Account.ClientLanguage
                                        );
        }

        /// <summary>
        /// Creates and do initial initialization of <see cref="XmppWorkerStream"/>
        /// </summary>
        private void InitSocketWorkerStream()
        {
            Socket socket = OpenSocketConnection();

            // The true argument makes the NetworkStream own the socket, so closing the stream
            // closes the socket as well.
            WorkerStream = new XmppWorkerStream(new NetworkStream(socket, true));

            // These subscriptions are the only path by which server data reaches this class. The
            // whole negotiation after Open runs inside these handlers.
            WorkerStream.CloseStream += workerStream_OnWorkerStreamCloseStream;
            WorkerStream.Error += workerStream_OnWorkerStreamError;
            WorkerStream.NewElement += workerStream_OnWorkerStreamNewElement;
            WorkerStream.OpenStream += workerStream_OnWorkerStreamOpenStream;
            WorkerStream.StateChanged += workerStream_OnWorkerStreamStateChanged;
        }


        /// <summary>
        /// An explicit ConnectionSetup.Host always wins. Otherwise an SRV lookup is tried, and on
        /// success it writes Host and Port into ConnectionSetup, so later calls skip the lookup. If
        /// the lookup fails, the JID domain is used with the current port, 5222 by default.
        /// </summary>
        protected string ResolveServerHost()
        {
            string serverHost;

            if (string.IsNullOrEmpty(ConnectionSetup.Host))
            {
                if (!ResolveHostByJidDomain())
                {
                    serverHost = Account.Jid.Domain;
                }
                else
                {
                    serverHost = ConnectionSetup.Host;
                }
            }
            else
            {
                serverHost = ConnectionSetup.Host;
            }
            return serverHost;
        }
        /// <summary>
        /// Queries the first configured DNS server for the _xmpp-client._tcp SRV records of the JID
        /// domain. Returns true only when a record was chosen and copied into ConnectionSetup.
        /// Every failure, including an exception, returns false.
        /// </summary>
        private bool ResolveHostByJidDomain()
        {
            // parse RFC-6120 4.2.  Service Discovery
            try
            {
                string[] serverIps = IPConfigurationInformation.DnsServers;
                // Without a usable first DNS server entry, no lookup is made.
                if (serverIps[0] == "")
                    return false;
                IPAddress ipAddress = IPAddress.Parse(serverIps[0]);

                // query SRV records
                string qname = "_xmpp-client._tcp." + Account.Jid.Domain;

                SRVRecord[] records = Resolver.SRVLookup(qname, ipAddress);

                if (records != null && records.Length > 0)
                {
                    // Ok, we got it.
                    SRVRecord record = GetServiceRecord(records);
                    if (record != null)
                    {
                        // These settings persist on the shared ConnectionSetup object, so they
                        // also affect any later connection that reuses it.
                        ConnectionSetup.Port = record.Port;
                        ConnectionSetup.Host = record.Target;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "ResolveHostByJidDomain");
            }

            return false;
        }

        /// <summary>
        /// Picks one SRV record by priority and weight. It keeps the first run of equal-priority
        /// records and stops at the first higher number, so it depends on the records arriving in
        /// ascending priority order. Example: priorities 10, 10, 20 with weights 60 and 40 give a
        /// total of 100 and a random value from 1 to 100. Values 1 to 60 pick the first record and
        /// 61 to 100 pick the second. The priority-20 record is never considered.
        /// </summary>
        private SRVRecord GetServiceRecord(SRVRecord[] records)
        {
            SRVRecord result = null;
            int weightOffset = 0;

            List<SRVRecord> suitables = new List<SRVRecord>();

            if (records != null && records.Length > 0)
            {
                foreach (SRVRecord record in records)
                {
                    if (result == null)
                    {
                        // this is first record so it will be suitable by default
                        result = record;
                        suitables.Add(result);
                        weightOffset = result.Weight;
                    }
                    else if (record.Priority == result.Priority)
                    {
                        // add only records with
                        suitables.Add(record);
                        weightOffset += record.Weight;
                    }
                    else if (record.Priority < result.Priority) // this should not happend
                    {
                        suitables.Clear();
                        suitables.Add(record);
                        result = record;
                        weightOffset = result.Weight;
                    }
                    else if(record.Priority > result.Priority)
                    {
                        // Records after the first higher-priority one are not examined.
                        break;
                    }
                }
            }

            // With a single suitable record it is returned unchanged, with no random choice.
            if(suitables.Count > 1)
            {
                if (weightOffset > 0)
                {
                    // compare weight and return suitable record
                    int weightRandom = new System.Random().Next(1, weightOffset + 1);

                    // Each record owns the interval from prevWeightOffset + 1 to prevWeightOffset
                    // + Weight, so a zero-weight record is never chosen while the total weight is
                    // positive.
                    int prevWeightOffset = 0;
                    foreach (SRVRecord suitable in suitables)
                    {
                        if(weightRandom > prevWeightOffset
                            && weightRandom <= (prevWeightOffset + suitable.Weight))
                        {
                            result = suitable;
                            break;
                        }
                        prevWeightOffset += suitable.Weight;
                    }

                }
                else
                {
                    // just random
                    int random = new System.Random().Next(suitables.Count);
                    // All suitable weights are zero here, so each record has an equal chance.
                    result = suitables[random];
                }
            }
            return result;
        }

        /// <summary>
        /// Opens Socket with connection settings
        /// </summary>
        /// <returns></returns>
        protected virtual Socket OpenSocketConnection()
        {
            // Virtual, so a subclass can supply its own connected socket. This version connects
            // over IPv4 to the resolved host on ConnectionSetup.Port.
            string host = ResolveServerHost();
            IPAddress ip = ResolveIp(host);
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(new IPEndPoint(ip, ConnectionSetup.Port));
            return socket;
        }

        /// <summary>
        /// Returns the first IPv4 address for the host, or null when the host has none.
        /// </summary>
        private IPAddress ResolveIp(string host)
        {
            IPAddress[] ips = System.Net.Dns.GetHostAddresses(host);
            foreach (IPAddress ip in ips)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip;
                }
            }
            return null;

        }

        #endregion

        #region Events handling

        void workerStream_OnWorkerStreamStateChanged(object sender, EventArgs e)
        {
            Trace.WriteLine("OnWorkerStreamStateChanged");
        }
        void workerStream_OnWorkerStreamOpenStream(XmppWorkerStream sender, XmppWorkerStreamEventArgs e)
        {
            // Stores the server's opening tag for use by workerStream_OnWorkerStreamNewElement.
            // New elements arriving before this point would be parsed with a null prefix.
            ServerStreamPrefix = e.XmlChunk;
            Trace.WriteLine("OnWorkerStreamOpenStream: ", e.XmlChunk);
        }
        /// <summary>
        /// Parses one top-level element and reacts by type: features start the next negotiation
        /// step, proceed starts TLS, SASL success restarts the stream, SASL failure throws, stanzas
        /// are routed, and anything else raises NewUnknownElement.
        /// </summary>
        void workerStream_OnWorkerStreamNewElement(XmppWorkerStream sender, XmppWorkerStreamEventArgs e)
        {
            try
            {
                XmppDocument xmppDocument = new XmppDocument();
                
                // we have to use openning tag to correctly parse namespaces.
                xmppDocument.LoadXml(ServerStreamPrefix + "</stream:stream>");

                // newChunk is not just valid xml, also it could be full parsed XMPP command element.
                // so we just need to substitute it in already parsed XML document.
                xmppDocument.StreamElement.InnerXml = e.XmlChunk;

                // XmppCommand is the element substituted above, typed by the XmppDocument element
                // factory.
                if (xmppDocument.StreamElement.XmppCommand is XmppStreamFeatures)
                {
                    SetStreamFeatures(sender, (XmppStreamFeatures)xmppDocument.StreamElement.XmppCommand);
                }
                else if (xmppDocument.StreamElement.XmppCommand is Tls.Proceed)
                {
                    StartTls(sender);
                }
                else if (xmppDocument.StreamElement.XmppCommand is Prirador.Sharepoint.Activities.Net.Xmpp.Sasl.Success)
                {
                    // A stream restart is required after SASL success: the old server prefix and
                    // parser state are discarded before a new header is sent. The server then
                    // answers with new features, such as bind.
                    SetConnectionState(XmppConnectionState.Authenticated);

                    ServerStreamPrefix = string.Empty;
                    sender.ResetParser();
                    OpenStream();
                }
                else if (xmppDocument.StreamElement.XmppCommand is Prirador.Sharepoint.Activities.Net.Xmpp.Sasl.Failure)
                {
                    Prirador.Sharepoint.Activities.Net.Xmpp.Sasl.Failure xmppSaslFailure = (Prirador.Sharepoint.Activities.Net.Xmpp.Sasl.Failure)xmppDocument.StreamElement.XmppCommand;
                    // Caught below, so a SASL failure is reported through Error and closes the
                    // connection.
                    throw new Prirador.Sharepoint.Activities.Net.Xmpp.Sasl.SaslFailureException(xmppSaslFailure.Condition);
                }
                else if (xmppDocument.StreamElement.XmppCommand is Stanza)
                {
                    Stanza stanza = (Stanza)xmppDocument.StreamElement.XmppCommand;
                    ProcessStanza(sender, stanza);
                }
                else
                {
                    OnNewUnknownElement(xmppDocument.StreamElement.XmppCommand);
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                OnError(ex);
                Close();
            }
        }

        /// <summary>
        /// Result callbacks run before the typed events, so a reply is seen by the handler
        /// registered for its id first. A stanza that is neither Iq, Message nor Presence throws,
        /// which closes the connection.
        /// </summary>
        private void ProcessStanza(XmppWorkerStream sender, Stanza stanza)
        {
            // if this is result Stanza then try to call UNIT callback
            // rfc-3920 9.2.3. Generating Stanza IDs
            ProcessResultCallback(stanza.Id, stanza);

            if (stanza is Iq)
            {
                OnNewIqElement(stanza);
            }
            else if (stanza is Message)
            {
                OnNewMessageElement(stanza);
            }
            else if (stanza is Presence)
            {
                OnNewPresenceElement(stanza);
            }
            else
            {
                throw new NotSupportedException("Not supported stanza type: " + stanza.GetType().ToString());
            }
        }

        private void ProcessResultCallback(string id, Stanza stanza)
        {
            if (stanza == null)
            {
                throw new ArgumentNullException("stanza");
            }
            // Stanzas without an id cannot match a registration and are skipped.
            if (String.IsNullOrEmpty(id))
            {
                return;
            }
            if (mResultCallbacks.ContainsKey(id))
            {
                foreach (EventHandler<StanzaElementEventArgs> callback in mResultCallbacks[id])
                {
                    callback(this, new StanzaElementEventArgs(stanza));
                }
                // Removed after invoking, so each registration fires at most once. If a callback
                // throws, the loop stops and the entry stays registered.
                mResultCallbacks.Remove(id);
            }
        }

        /// <summary>
        /// Runs when the server sends proceed. The parser and prefix are reset before the handshake
        /// because the stream restarts over TLS. The JID domain is passed as the name the server is
        /// checked against, and a fresh header then begins the encrypted stream.
        /// </summary>
        private void StartTls(XmppWorkerStream sender)
        {
            ServerStreamPrefix = String.Empty;
            sender.ResetParser();

            string host = Account.Jid.Domain;
            // we need to validate certificate
            sender.AuthenticateAsClient(host);

            OpenStream();
        }

        /// <summary>
        /// Chooses one step per features element, in a fixed order: STARTTLS when offered and not
        /// yet encrypted, else SASL, else bind. When none of these is present, nothing is sent.
        /// </summary>
        private void SetStreamFeatures(XmppWorkerStream worker, XmppStreamFeatures streamFeatures)
        {
            StartTls xmppTls = (StartTls)streamFeatures.SelectChildNode("starttls", "urn:ietf:params:xml:ns:xmpp-tls");
            Mechanisms xmppSaslMechanisms = (Mechanisms)streamFeatures.SelectChildNode("mechanisms", "urn:ietf:params:xml:ns:xmpp-sasl");
            Bind xmppBind = (Bind)streamFeatures.SelectChildNode("bind", "urn:ietf:params:xml:ns:xmpp-bind");
            
            if (xmppTls != null && !worker.IsTlsSession)
            {
                XmppStream xmppStream = CreateRequest();
                StartTls startTls = (StartTls)xmppStream.AddElement("starttls", "urn:ietf:params:xml:ns:xmpp-tls");
                SendRequest(xmppStream);
            }
            else if (xmppSaslMechanisms != null)
            {
                // Only PLAIN is supported, and only over TLS. Any other mechanism list throws,
                // which closes the connection.
                SetConnectionState(XmppConnectionState.Authenticating);

                if (xmppSaslMechanisms.ContainsMechanism("PLAIN"))
                {
                    if (!worker.IsTlsSession)
                    {
                        // PLAIN sends the password as is, so it is only used over an encrypted stream
                        throw new XmppException("PLAIN authentication requires an encrypted stream.");
                    }
                    Authenticate(worker);
                }
                else
                {
                    // Not supported authentication proposed in features
                    throw new XmppException("Could not find supported auth mechanism.");
                }
            }
            else if (xmppBind != null)
            {
                Bind(worker);
            }
        }

        /// <summary>
        /// Creates new request document and initializes stream element.
        /// It also will initialize prefixes for <c>http://etherx.jabber.org/streams</c>
        /// and <c>jabber:client</c>
        /// </summary>
        public XmppStream CreateRequest()
        {
            // The returned stream element is a parsed wrapper whose root declares the client
            // namespaces. Callers add children to it, and SendRequest sends just those children.
            XmppDocument xmppDoc = new XmppDocument();
            xmppDoc.LoadXml(GetStreamOpenRequestXml() + "</stream:stream>");
            return xmppDoc.StreamElement;
        }
        /// <summary>
        /// Asks the server to bind a resource, using the account's resource or PriradorClient when
        /// it is empty. The reply is handled by Iq_Bind_Result through a result callback keyed on
        /// the iq id.
        /// </summary>
        private void Bind(XmppWorkerStream worker)
        {
            SetConnectionState(XmppConnectionState.Binding);

            XmppStream xmppStream = CreateRequest();
            Iq iq = (Iq)xmppStream.AddElement("iq", "jabber:client");

            // The N format gives 32 hex digits without dashes, a unique id so the reply can be
            // matched to this request.
            iq.Id = Guid.NewGuid().ToString("N");
            iq.Type = "set";

            Bind bind = (Bind)iq.AddElement("bind", "urn:ietf:params:xml:ns:xmpp-bind");

            if (!string.IsNullOrEmpty(Account.Resource))
            {
                bind.Resource = Account.Resource;
            }
            else
            {
                bind.Resource = "PriradorClient";
            }

            // Registered before sending, so the reply cannot arrive before its callback exists.
            RegisterResultCallback(iq, Iq_Bind_Result);

            SendRequest(xmppStream);
        }

        /// <summary>
        /// On result, reads the full JID from the bind child's inner text, records it as the
        /// session Jid and moves on to session start. Other types, apart from error, are ignored.
        /// </summary>
        private void Iq_Bind_Result(object sender, StanzaElementEventArgs e)
        {
            if (e.Stanza.Type == "result")
            {
                string newJid = e.Stanza.GetChildNodeInnerText("bind", "urn:ietf:params:xml:ns:xmpp-bind");
                Jid = Jid.Parse(newJid);
                SetConnectionState(XmppConnectionState.Binded);

                StartSession();
            }
            else if (e.Stanza.Type == "error")
            {
                // The exception propagates through ProcessStanza to the element handler, which
                // raises Error and closes the connection.
                throw new XmppException("Binding error");
            }
        }

        /// <remarks>
        ///  <![CDATA[
        ///  <iq type='set' id='xess1'>
        ///      <session xmlns='urn:ietf:params:xml:ns:xmpp-session'/>
        ///  </iq>

        ///  <iq type='result'
        ///      to='user@server.example/resource'
        ///      id='xess1'/>

        ///  ]]>
        /// </remarks>
        private void StartSession()
        {
            // Last negotiation step. Its reply, handled by Iq_Session_Result, sets SessionStarted.
            SetConnectionState(XmppConnectionState.StartSession);
            
            XmppStream xmppStream = CreateRequest();
            Iq iq = (Iq)xmppStream.AddElement("iq", "jabber:client");
            iq.Id = Guid.NewGuid().ToString("N");
            iq.Type = "set";
            Session session = (Session)iq.AddElement("session", "urn:ietf:params:xml:ns:xmpp-session");
            RegisterResultCallback(iq, Iq_Session_Result);

            SendRequest(xmppStream);
        }

        private void Iq_Session_Result(object sender, StanzaElementEventArgs e)
        {
            if (e.Stanza.Type == "result")
            {
                SetConnectionState(XmppConnectionState.SessionStarted);
                return;
            }
            else if (e.Stanza.Type == "error")
            {
                // Like the bind error, this ends in an Error event and Close.
                throw new XmppException("Session Started error");
            }
        }

        /// <summary>
        /// Builds a SASL PLAIN auth element. The server replies with success or failure, which the
        /// element handler processes.
        /// </summary>
        private void Authenticate(XmppWorkerStream worker)
        {
            XmppStream xmppStream = CreateRequest();
            Auth xmppAuth = (Auth)xmppStream.AddElement("auth", "urn:ietf:params:xml:ns:xmpp-sasl");
            xmppAuth.Mechanism = "PLAIN";
            // PLAIN message format: an empty authorization id, then NUL, the JID node, NUL and the
            // password, which the Base64InnerText property then stores.
            xmppAuth.Base64InnerText = string.Format("\0{0}\0{1}", Account.Jid.Node, Account.Password);
            SendRequest(xmppStream);
        }

        /// <summary>
        /// Error is raised before Close, so handlers run while the connection has not yet been
        /// marked Disconnected.
        /// </summary>
        void workerStream_OnWorkerStreamError(object sender, XmppWorkerStreamErrorEventArgs e)
        {
            OnError(e.Error);
            Close();
            Trace.WriteLine("OnWorkerStreamError");
        }
        void workerStream_OnWorkerStreamCloseStream(XmppWorkerStream sender, XmppWorkerStreamEventArgs e)
        {
            // The server ended its stream, so the connection is torn down the same way as a local
            // Close.
            Close();
            Trace.WriteLine("OnWorkerStreamCloseStream");
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Handlers run synchronously on the thread that changed the state, often the worker
        /// stream's event thread.
        /// </summary>
        protected virtual void OnStateChanged(XmppConnectionState prevState, XmppConnectionState state)
        {
            if (mStateChangedHandler != null)
            {
                mStateChangedHandler(this, new XmppConnectionStateChangedEventArgs(prevState, state));
            }
        }
        /// <summary>
        /// Raised for worker stream errors and for any exception while handling an incoming
        /// element, each followed by Close.
        /// </summary>
        protected virtual void OnError(Exception ex)
        {
            if (mErrorHandler != null)
            {
                mErrorHandler(this, new XmppConnectionErrorEventArgs(ex));
            }
        }
        /// <summary>
        /// The stanza passed here has already been offered to any result callbacks registered for
        /// its id.
        /// </summary>
        protected virtual void OnNewIqElement(Stanza element)
        {
            if (mNewIqElementHandler != null)
            {
                mNewIqElementHandler(this, new StanzaElementEventArgs(element));
            }
        }
        protected virtual void OnNewMessageElement(Stanza element)
        {
            if (mNewMessageElementHandler != null)
            {
                mNewMessageElementHandler(this, new StanzaElementEventArgs(element));
            }
        }
        protected virtual void OnNewPresenceElement(Stanza element)
        {
            if (mNewPresenceElementHandler != null)
            {
                mNewPresenceElementHandler(this, new StanzaElementEventArgs(element));
            }
        }
        /// <summary>
        /// Receives every element that is neither a known negotiation element nor a stanza.
        /// </summary>
        protected virtual void OnNewUnknownElement(XmppElement element)
        {
            if (mNewUnknownElementHandler != null)
            {
                mNewUnknownElementHandler(this, new XmppElementEventArgs(element));
            }
        }
        #endregion

        /// <summary>
        /// Disposing is the same as calling Close, so it can be repeated safely and never throws.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }
}
