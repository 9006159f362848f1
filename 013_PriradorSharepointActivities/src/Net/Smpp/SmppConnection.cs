/*
 * Runs one SMPP session over a TCP socket: it pairs outgoing request PDUs with their responses and
 * passes incoming PDUs to events. Callers queue commands through BeginExecuteCommand, and
 * ProcessPendingCommands sends them one at a time from queuedCommands. Each sent command that
 * expects a response moves into outstandingCommands, keyed by sequence number, until
 * OnReadCommandBodyCompleted matches the reply. Receiving is a continuous asynchronous loop that
 * reads a 4-byte length, then the body, parses and handles the PDU, and starts over. A one-second
 * timer enforces session-init, enquire-link, inactivity and response timeouts using timestamps
 * kept in Info. Any socket failure or timeout moves the state to Closed, which closes the socket
 * and fails every queued and outstanding command; lock(this) guards both collections and the send
 * marker.
 */
#region Using Directives

using System.Diagnostics;
using System.IO;
using System;
using System.Net.Sockets;
using System.Net;
using System.Collections;
using System.Threading;
using Prirador.Sharepoint.Activities.Net.Smpp.Diagnostics;

#endregion

namespace Prirador.Sharepoint.Activities.Net.Smpp {
    /// <summary>
    /// Hold the SMPP connection.
    /// </summary>
    internal class SmppConnection: IDisposable {
        /// <summary>
        /// Trace switch that gates all diagnostic output; Info level traces each step, and Verbose
        /// adds hex dumps of sent and received PDUs.
        /// </summary>
        protected TraceSwitch traceSwitch = new TraceSwitch("Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection", "SmppConnection Trace Switch");
        /// <summary>
        /// Default IPv4 TCP socket used by Connect; the protected constructor replaces it with a
        /// socket supplied by the caller.
        /// </summary>
        protected Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        #region Fields
        /// <summary>
        /// Backing field for ConnectionState; only SetConnectionState assigns it, so the
        /// state-change event and the Info stamps always go with a change.
        /// </summary>
        private SmppConnectionState connectionState;
        /// <summary>
        /// Async allows up to MaximumNumberOfOutstanding unanswered commands; Sync allows a single
        /// command in flight, which RegisterNewCommand enforces.
        /// </summary>
        private SmppConnectionMode mode = SmppConnectionMode.Async;
        private int maximumNumberOfOutstanding = 10;
        /// <summary>
        /// Commands registered but not yet fully sent, in FIFO order; the head stays in the queue
        /// while its send is in progress and is dequeued only in OnSendCommandCompleted.
        /// </summary>
        private Queue queuedCommands = new Queue();
        /// <summary>
        /// Sent commands awaiting a response, keyed by SequenceNumber so that an incoming response
        /// or generic_nack can be matched to its request.
        /// </summary>
        private Hashtable outstandingCommands = new Hashtable();
        /// <summary>
        /// incomingCommandLength is the total PDU length taken from the header, including the 4
        /// length bytes; incomingBytesRead counts the bytes of that PDU already in receiveBuffer.
        /// </summary>
        private uint incomingCommandLength;
        private uint incomingBytesRead;
        /// <summary>
        /// Collects the 4-byte big-endian length header; lengthBytesRead remembers how many of
        /// those bytes earlier partial reads delivered.
        /// </summary>
        private byte[] lengthBuffer = new byte[4];
        private int lengthBytesRead;
        /// <summary>
        /// Length of the PDU currently being sent, checked against the byte count EndSend reports.
        /// </summary>
        private uint outgoingCommandLength;
        /// <summary>
        /// Non-null while a send is in flight; ProcessPendingCommands starts no new send until it
        /// is cleared, so PDUs never interleave on the wire.
        /// </summary>
        private IAsyncResult sendAsyncResult;
        /// <summary>
        /// Holds the whole incoming PDU from offset 0, header included; GrowReceiveBuffer enlarges
        /// it for longer PDUs, and the same array is reused for later ones.
        /// </summary>
        private byte[] receiveBuffer = new byte[1024];
        /// <summary>
        /// Reused serialization buffer; each send rewinds it to position 0 and transmits the first
        /// CommandLength bytes of its underlying array.
        /// </summary>
        private MemoryStream sendStream = new MemoryStream(1024);
        /// <summary>
        /// Non-null while a receive is pending; RunReceiveDataTimer uses it together with
        /// Info.DataBeginReceive.
        /// </summary>
        private IAsyncResult receiveAsyncResult;
        private SmppConnectionInfo info = new SmppConnectionInfo();
        private bool autoEnquireLinkResponse = true;
        private bool raiseCommandStatusErrors = true;
        /// <summary>
        /// These timeouts are in seconds and are compared with the TotalSeconds of elapsed time;
        /// zero or a negative value disables the matching check.
        /// </summary>
        private int sessionInitTimeout;
        private int enquireLinkTimeout;
        private int inactivityTimeout;
        private int responseTimeout;
        private int sendDataTimeout;
        private int receiveDataTimeout;
        /// <summary>
        /// Ticks every second from construction and drives OnTimerCallback.
        /// </summary>
        private Timer timer;

        #endregion

        #region Events

        /// <summary>
        /// Raised by SetConnectionState with the previous and the new state; exceptions from
        /// handlers are only traced.
        /// </summary>
        public event SmppStateEventHandler OnConnectionStateChanged;

        /// <summary>
        /// Raised for incoming request PDUs that are not handled internally, after
        /// UpdateStateFromRequest has applied any bind state.
        /// </summary>
        public event SmppCommandEventHandler OnNewSmppCommand;

        /// <summary>
        /// Raised only for a generic_nack with sequence number 0, which cannot be matched to any
        /// request.
        /// </summary>
        public event SmppCommandEventHandler OnGenericNackCommand;

        /// <summary>
        /// Raised for each incoming outbind PDU; exceptions from handlers are only traced.
        /// </summary>
        public event SmppCommandEventHandler OnOutbindCommand;

        /// <summary>
        /// Raised for each incoming alert_notification PDU; exceptions from handlers are only
        /// traced.
        /// </summary>
        public event SmppCommandEventHandler OnAlertNotification;

        #endregion

        #region Construction
        /// <summary>
        /// The timer starts at once with a zero due time, so OnTimerCallback can run before
        /// Connect; in the NotSpecified and Closed states it does nothing.
        /// </summary>
        public SmppConnection() {
            timer = new Timer(new TimerCallback(OnTimerCallback), this, 0, 1000);
        }

        /// <summary>
        /// Wraps an existing socket. If it is already connected, the session opens and the receive
        /// loop starts at once; otherwise Connect must be called.
        /// </summary>
        protected SmppConnection(Socket socket)
            : this() {
            if (socket == null) {
                throw new ArgumentNullException("socket");
            }
            this.socket = socket;
            if (this.socket.Connected) {
                OpenSession();
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Factory that exposes the protected constructor, which wraps a given socket.
        /// </summary>
        public static SmppConnection Create(Socket socket) {
            return new SmppConnection(socket);
        }

        public virtual Socket Connection {
            get {
                return socket;
            }
        }

        /// <summary>
        /// Goes through the ConnectionState getter, so calling it can itself detect a dropped
        /// socket and close the session.
        /// </summary>
        public virtual bool IsConnected {
            get {
                return ConnectionState != SmppConnectionState.NotSpecified && ConnectionState != SmppConnectionState.Closed;
            }
        }

        /// <summary>
        /// True for any state other than NotSpecified, Closed and Open, which here means a bind
        /// response succeeded or a bind request arrived.
        /// </summary>
        public virtual bool IsBound {
            get {
                return ConnectionState != SmppConnectionState.NotSpecified && ConnectionState != SmppConnectionState.Closed && ConnectionState != SmppConnectionState.Open;
            }
        }

        public virtual SmppConnectionState ConnectionState {
            get {
                // Reading the state has a side effect: if the socket reports that it is no longer
                // connected while the session is live, the session moves to Closed and every
                // pending command fails before the state is returned.
                if (!socket.Connected && connectionState != SmppConnectionState.Closed && connectionState != SmppConnectionState.NotSpecified) {
                    SetConnectionState(SmppConnectionState.Closed);
                    CloseAllPendingCommands("The socket connection has been closed by server.", new SmppException());
                }
                return connectionState;
            }
        }

        public virtual SmppConnectionMode Mode {
            get {
                return mode;
            }
            set {
                mode = value;
            }
        }

        /// <summary>
        /// Timestamps for opening, binding, closing and data transfer; the timers read them to
        /// decide timeouts.
        /// </summary>
        public SmppConnectionInfo Info
        {
            get
            {
                return info;
            }
        }

        /// <summary>
        /// Consulted only in Async mode, by ProcessPendingCommands; a value of 0 or less stops
        /// every send, since the outstanding count can never fall below it.
        /// </summary>
        public virtual int MaximumNumberOfOutstanding {
            get {
                return maximumNumberOfOutstanding;
            }
            set {
                maximumNumberOfOutstanding = value;
            }
        }

        /// <summary>
        /// Returns a snapshot of the request PDUs awaiting responses, copied under the lock;
        /// Hashtable enumeration gives no particular order.
        /// </summary>
        public PduItem[] OutstandingCommands
        {
            get
            {
                PduItem[] items = null;
                lock (this)
                {
                    items = new PduItem[outstandingCommands.Values.Count];
                    int index = 0;
                    foreach (SmppAsyncResult value in outstandingCommands.Values)
                    {
                        items[index] = value.SmppRequestCommand;
                        index++;
                    }
                }
                return items;
            }
        }
        /// <summary>
        /// Returns a snapshot of the requests not yet sent, in queue order, copied under the lock.
        /// </summary>
        public PduItem[] QueuedCommands
        {
            get
            {
                PduItem[] items = null;
                lock (this)
                {
                    object[] states = queuedCommands.ToArray();
                    items = new PduItem[states.Length];
                    for (int i = 0; i < states.Length; i++)
                    {
                        items[i] = ((SmppAsyncResult)states[i]).SmppRequestCommand;
                    }
                }
                return items;
            }
        }

        /// <summary>
        /// When true, every incoming enquire_link is answered automatically with an
        /// enquire_link_resp that carries the same sequence number; when false, the PDU reaches
        /// OnNewSmppCommand instead.
        /// </summary>
        public bool AutoEnquireLinkResponse {
            get {
                return autoEnquireLinkResponse;
            }
            set {
                autoEnquireLinkResponse = value;
            }
        }

        /// <summary>
        /// When true, a response whose CommandStatus is not RESPOK, and any matched generic_nack,
        /// completes its request with SmppErrorCommandStatusException.
        /// </summary>
        public bool RaiseCommandStatusErrors {
            get {
                return raiseCommandStatusErrors;
            }
            set {
                raiseCommandStatusErrors = value;
            }
        }

        public int SessionInitTimeout {
            get {
                return sessionInitTimeout;
            }
            set {
                sessionInitTimeout = value;
            }
        }

        public int EnquireLinkTimeout {
            get {
                return enquireLinkTimeout;
            }
            set {
                enquireLinkTimeout = value;
            }
        }

        public int InactivityTimeout {
            get {
                return inactivityTimeout;
            }
            set {
                inactivityTimeout = value;
            }
        }

        public int ResponseTimeout {
            get {
                return responseTimeout;
            }
            set {
                responseTimeout = value;
            }
        }

        public int SendDataTimeout {
            get {
                return sendDataTimeout;
            }
            set {
                sendDataTimeout = value;
            }
        }

        public int ReceiveDataTimeout {
            get {
                return receiveDataTimeout;
            }
            set {
                receiveDataTimeout = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The socket connect blocks. The session is then marked Open and the first header read is
        /// posted before the OnConnect hook runs, so the receive loop is already active when the
        /// hook executes.
        /// </summary>
        public void Connect(IPEndPoint endPoint) {
            Connection.Connect(endPoint);
            OpenSession();
            OnConnect();
        }
        /// <summary>
        /// Opening stamps Info.Opened through SetConnectionState, which starts the session-init
        /// timeout, and then starts the receive loop.
        /// </summary>
        protected void OpenSession() {
            SetConnectionState(SmppConnectionState.Open);
            BeginReadCommandLength();
        }

        protected virtual void OnConnect() {
        }

        /// <summary>
        /// The state changes first, so the socket is closed before queued and outstanding commands
        /// are failed with an SmppException.
        /// </summary>
        public void Close() {
            SetConnectionState(SmppConnectionState.Closed);
            CloseAllPendingCommands("The socket connection has been closed by client.", new SmppException());
            OnClose();
        }

        protected virtual void OnClose() {
        }

        #endregion

        #region SmppClient
        /// <summary>
        /// Synchronous form: queues the command and waits for it through EndExecuteCommand.
        /// </summary>
        public virtual PduItem ExecuteCommand(PduItem command) {
            IAsyncResult asyncResult = BeginExecuteCommand(command, null, null);
            return EndExecuteCommand(asyncResult);
        }

        /// <summary>
        /// Validates the command, queues it and tries to send at once. The returned result
        /// completes when the response arrives, when a command without a response has been sent, or
        /// when the session closes.
        /// </summary>
        public virtual IAsyncResult BeginExecuteCommand(PduItem command, AsyncCallback callback, object State) {
            if (command == null) {
                throw new ArgumentNullException("command");
            }
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine(string.Format("BeginExecuteCommand {0}", command.CommandId), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }

            // Hook that subclasses can use to reject a command for the current state; here it
            // accepts everything.
            ValidateMessageWithConnectionState(command);

            SmppAsyncResult result = null;

            result = RegisterNewCommand(command, callback, State);
            ProcessPendingCommands();

            return result;
        }

        /// <summary>
        /// Returns the response stored on the result by the receive path;
        /// OnInternalCommandCompleted calls this and catches the SmppErrorCommandStatusException
        /// and SmppException that come from it.
        /// </summary>
        public virtual PduItem EndExecuteCommand(IAsyncResult result) {
            if (result == null) {
                throw new ArgumentNullException("result");
            }
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine("EndExecuteCommand", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }

            SmppAsyncResult asyncResult = result as SmppAsyncResult;
            if (asyncResult == null) {
                throw new ArgumentException("The result was not returned by a call to the BeginExecuteCommand method.", "result");
            }
            // IsCancelled is set after the first End call, so ending the same result twice throws
            // InvalidOperationException.
            if (asyncResult.IsCancelled) {
                throw new InvalidOperationException();
            }

            PduItem smppResponseCommand = null;
            try {
                smppResponseCommand = (PduItem)asyncResult.GetResult();
            }
            finally {
                asyncResult.IsCancelled = true;
            }

            return smppResponseCommand;
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// Completion callback for commands the connection issues itself: generic_nack,
        /// enquire_link_resp, enquire_link and unbind. A status error is only traced, any other
        /// SmppException closes the session, and anything else is traced and rethrown.
        /// </summary>
        private void OnInternalCommandCompleted(IAsyncResult result) {
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine("OnInternalSmppCommandCompleted", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }

            try {
                EndExecuteCommand(result);
            }
            catch (SmppErrorCommandStatusException e) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

            }
            catch (SmppException e) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                SetConnectionState(SmppConnectionState.Closed);
                CloseAllPendingCommands(e.Message, e.InnerException);
            }
            catch (Exception e) {
                if (traceSwitch.TraceError) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                throw;
            }
        }
        #endregion

        #region SmppServer
        /// <summary>
        /// Typed wrappers over ExecuteCommand; on success, the bind response moves the state to the
        /// bound mode through UpdateStateFromResponse.
        /// </summary>
        public virtual BindTransmitterResp BindTransmitter(BindTransmitter command) {
            IAsyncResult asyncResult = BeginBindTransmitter(command, null, null);
            return EndBindTransmitter(asyncResult);
        }
        public virtual IAsyncResult BeginBindTransmitter(BindTransmitter command, AsyncCallback callback, object State) {
            return BeginExecuteCommand(command, callback, State);
        }
        public virtual BindTransmitterResp EndBindTransmitter(IAsyncResult result) {
            return (BindTransmitterResp)EndExecuteCommand(result);
        }

        public virtual BindReceiverResp BindReceiver(BindReceiver command) {
            IAsyncResult asyncResult = BeginBindReceiver(command, null, null);
            return EndBindReceiver(asyncResult);
        }
        public virtual IAsyncResult BeginBindReceiver(BindReceiver command, AsyncCallback callback, object State) {
            return BeginExecuteCommand(command, callback, State);
        }
        public virtual BindReceiverResp EndBindReceiver(IAsyncResult result) {
            return (BindReceiverResp)EndExecuteCommand(result);
        }

        public virtual BindTransceiverResp BindTransceiver(BindTransceiver command) {
            IAsyncResult asyncResult = BeginBindTransceiver(command, null, null);
            return EndBindTransceiver(asyncResult);
        }
        public virtual IAsyncResult BeginBindTransceiver(BindTransceiver command, AsyncCallback callback, object State) {
            return BeginExecuteCommand(command, callback, State);
        }
        public virtual BindTransceiverResp EndBindTransceiver(IAsyncResult result) {
            return (BindTransceiverResp)EndExecuteCommand(result);
        }

        /// <summary>
        /// Sends a new unbind PDU; the matched unbind_resp closes the session whatever its status.
        /// </summary>
        public virtual UnbindResp Unbind() {
            IAsyncResult asyncResult = BeginUnbind(null, null);
            return EndUnbind(asyncResult);
        }
        public virtual IAsyncResult BeginUnbind(AsyncCallback callback, object State) {
            return BeginExecuteCommand(new Unbind(), callback, State);
        }
        public virtual UnbindResp EndUnbind(IAsyncResult result) {
            return (UnbindResp)EndExecuteCommand(result);
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Accepts every command by default; an override is the place to throw for commands not
        /// allowed in the current state.
        /// </summary>
        protected virtual void ValidateMessageWithConnectionState(PduItem command) {
        }

        /// <summary>
        /// Fails every outstanding and queued command with a new SmppException that carries the
        /// message and the inner exception. A failure while completing one command is traced and
        /// does not stop the others, and both collections are emptied in the finally even if
        /// iteration fails.
        /// </summary>
        protected void CloseAllPendingCommands(string message, Exception innerException) {
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine(string.Format("CloseAllNotProcessedCommand Msg = '{0}', Exception ='{1}'", message, innerException), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }
            try {
                foreach (SmppAsyncResult result in outstandingCommands.Values) {
                    try {
                        result.Error = new SmppException(message, innerException);
                        result.CompleteSynchronously(false);
                    }
                    catch (Exception exception) {
                        if (traceSwitch.TraceWarning) {
                            Trace.WriteLine(exception, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                        }
                    }
                }
                // Iterates a ToArray copy of the queue; the queue itself is cleared afterwards in
                // the finally.
                foreach (SmppAsyncResult result in queuedCommands.ToArray()) {
                    try {
                        result.Error = new SmppException(message, innerException);
                        result.CompleteSynchronously(false);
                    }
                    catch (Exception exception) {
                        if (traceSwitch.TraceWarning) {
                            Trace.WriteLine(exception, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                        }
                    }
                }
            }
            finally {
                outstandingCommands.Clear();
                queuedCommands.Clear();
            }
        }

        /// <summary>
        /// Setting the current state again returns early, so repeated closes neither close the
        /// socket twice nor raise the event again.
        /// </summary>
        protected void SetConnectionState(SmppConnectionState state) {
            if (connectionState == state) {
                return;
            }

            if (traceSwitch.TraceInfo) {
                Trace.WriteLine(string.Format("SetConnectionState {0}", state), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }

            SmppConnectionState stateBefore = connectionState;
            connectionState = state;

            // The switch reads the ConnectionState property rather than the field, so a dropped
            // socket is detected here too.
            switch (ConnectionState) {
                case SmppConnectionState.Open:
                Info.MarkOpened();
                break;

                case SmppConnectionState.Transmitter:
                case SmppConnectionState.Receiver:
                case SmppConnectionState.Transceiver:
                Info.MarkBound();
                break;

                // Entering Closed stamps Info and closes the socket; a failure while closing is
                // only traced, so the state change and the event still happen.
                case SmppConnectionState.Closed:

                Info.MarkClosed();
                try {
                    Connection.Close();
                }
                catch (Exception exception) {
                    if (traceSwitch.TraceWarning) {
                        Trace.WriteLine(exception, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }
                }
                break;
            }

            // The handler is copied to a local before the null check, so an unsubscribe on another
            // thread cannot null it between the check and the call; exceptions from handlers are
            // traced, never rethrown.
            try {
                SmppStateEventHandler eventHandler = OnConnectionStateChanged;
                if (eventHandler != null) {
                    eventHandler(this, new SmppStateEventArg(stateBefore, connectionState));
                }
            }
            catch (Exception e) {
                Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }
        }

        /// <summary>
        /// Posts the next header read unless the session is Closed or NotSpecified; a socket error
        /// or a disposed socket at that point closes the session.
        /// </summary>
        protected void ContinueReceiving() {
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine("BeginReadIncomingCommandLength", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }

            try {
                if (ConnectionState != SmppConnectionState.Closed && ConnectionState != SmppConnectionState.NotSpecified) {
                    BeginReadCommandLength();
                }
            }
            catch (SocketException e) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                SetConnectionState(SmppConnectionState.Closed);
                CloseAllPendingCommands("The socket error occurs.", e);
            }
            catch (ObjectDisposedException e) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                SetConnectionState(SmppConnectionState.Closed);
                CloseAllPendingCommands("The socket error occurs.", e);
            }
            catch (Exception e) {
                if (traceSwitch.TraceError) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                throw;
            }
        }

        /// <summary>
        /// Reads only the header bytes still missing: with lengthBytesRead = 3 it asks for 1 byte
        /// at offset 3. Info.MarkDataBeginReceive stamps the start time that the receive timeout
        /// uses.
        /// </summary>
        protected void BeginReadCommandLength() {
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine("ReadIncomingCommandLength", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }

            Info.MarkDataBeginReceive();
            receiveAsyncResult = Connection.BeginReceive(lengthBuffer, lengthBytesRead, 4 - lengthBytesRead, SocketFlags.None, new AsyncCallback(OnReadCommandLengthCompleted), this);
        }


        protected void OnReadCommandLengthCompleted(IAsyncResult result) {
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine("OnReadIncomingCommandLengthCompleted", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }

            try {
                receiveAsyncResult = null;
                // A positive count is added to the bytes from earlier partial reads; a zero count
                // stays zero, so it is recognised as the peer closing the connection.
                int bytes = Connection.EndReceive(result);
                if (bytes > 0) {
                    bytes += lengthBytesRead;
                }
                lengthBytesRead = 0;

                // Example: a header of 00 00 00 10 gives incomingCommandLength 16; the 4 header
                // bytes are copied into receiveBuffer and 12 body bytes are then requested.
                if (bytes == 4) {
                    incomingCommandLength = BigEndianHelper.ByteToUInt32(lengthBuffer, 0);
                    incomingBytesRead = 4;
                    // The later code casts the length to int for buffer sizes and offsets, so a
                    // length above int.MaxValue closes the session instead.
                    if (incomingCommandLength > int.MaxValue) {
                        SetConnectionState(SmppConnectionState.Closed);
                        CloseAllPendingCommands("The command length is invalid.", new SmppException());
                    }
                    else if (incomingCommandLength > 4) {
                        if (receiveBuffer == null) {
                            receiveBuffer = new byte[1024];
                        }
                        receiveBuffer[0] = lengthBuffer[0];
                        receiveBuffer[1] = lengthBuffer[1];
                        receiveBuffer[2] = lengthBuffer[2];
                        receiveBuffer[3] = lengthBuffer[3];
                        BeginReadCommandBody();
                    }
                    else {
                        BeginReadCommandLength();
                    }
                }
                else if (bytes == 0) {
                    SetConnectionState(SmppConnectionState.Closed);
                    CloseAllPendingCommands("The socket connection has been closed by server.", new SmppException());
                }
                else {
                    // Fewer than 4 bytes have arrived so far: remember how many and read the rest
                    // of the header.
                    lengthBytesRead = bytes;
                    BeginReadCommandLength();
                }
            }
            catch (SocketException e) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                SetConnectionState(SmppConnectionState.Closed);
                CloseAllPendingCommands("The socket error occurs.", e);
            }
            catch (ObjectDisposedException e) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                SetConnectionState(SmppConnectionState.Closed);
                CloseAllPendingCommands("The socket error occurs.", e);
            }
            catch (Exception e) {
                if (traceSwitch.TraceError) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                throw;
            }
        }

        /// <summary>
        /// Requests at most what the PDU still needs and what the buffer can still hold. Example
        /// for a 3000-byte PDU: the first read asks for min(2996, 1020) = 1020; at 1024 bytes the
        /// buffer grows to 2048 and the read asks for 1024; at 2048 it grows to 3000 and the last
        /// read asks for 952.
        /// </summary>
        protected void BeginReadCommandBody() {
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine("ReadIncomingCommandBody", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }

            // The buffer is full up to the bytes already read, so it must grow before another read
            // can start.
            if (receiveBuffer.Length <= incomingBytesRead) {
                GrowReceiveBuffer();
            }
            int count = (int)Math.Min(incomingCommandLength - incomingBytesRead, (uint)receiveBuffer.Length - incomingBytesRead);

            Info.MarkDataBeginReceive();
            receiveAsyncResult = Connection.BeginReceive(receiveBuffer, (int)incomingBytesRead, count, SocketFlags.None, new AsyncCallback(OnReadCommandBodyCompleted), this);
        }

        /// <summary>
        /// Doubles the buffer but never beyond the PDU length, computing in long so that doubling a
        /// large buffer cannot overflow int; only the bytes received so far are copied into the new
        /// array.
        /// </summary>
        private void GrowReceiveBuffer() {
            long size = Math.Min(receiveBuffer.Length * 2L, (long)incomingCommandLength);
            byte[] buffer = new byte[size];
            Buffer.BlockCopy(receiveBuffer, 0, buffer, 0, (int)incomingBytesRead);
            receiveBuffer = buffer;
        }

        /// <summary>
        /// A successful bind response moves to the matching bound state, while an unbind_resp
        /// closes the session whatever its status; other responses leave the state alone.
        /// </summary>
        protected void UpdateStateFromResponse(PduItem command) {
            if (command is BindReceiverResp && command.CommandStatus == SmppCommandStatus.RESPOK) {
                SetConnectionState(SmppConnectionState.Receiver);
            }
            else if (command is BindTransceiverResp && command.CommandStatus == SmppCommandStatus.RESPOK) {
                SetConnectionState(SmppConnectionState.Transceiver);
            }
            else if (command is BindTransmitterResp && command.CommandStatus == SmppCommandStatus.RESPOK) {
                SetConnectionState(SmppConnectionState.Transmitter);
            }
            else if (command is UnbindResp) {
                SetConnectionState(SmppConnectionState.Closed);
            }
        }

        /// <summary>
        /// For incoming bind requests, the state changes as soon as the request arrives, before
        /// OnNewSmppCommand handlers run.
        /// </summary>
        protected void UpdateStateFromRequest(PduItem command) {
            if (command is BindReceiver) {
                SetConnectionState(SmppConnectionState.Receiver);
            }
            else if (command is BindTransceiver) {
                SetConnectionState(SmppConnectionState.Transceiver);
            }
            else if (command is BindTransmitter) {
                SetConnectionState(SmppConnectionState.Transmitter);
            }
        }

        /// <summary>
        /// Queues a generic_nack with the given status and sequence number; if even queuing it
        /// fails, the session closes and all pending commands fail.
        /// </summary>
        protected void SendGenericNack(SmppCommandStatus status, uint sequenceNumber) {
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine(string.Format("SendInternalGenericNackCommand Status = {0}, SequenceNumber = {1}", status, sequenceNumber), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }

            try {
                GenericNack nack = new GenericNack();
                nack.SequenceNumber = sequenceNumber;
                nack.CommandStatus = status;
                BeginExecuteCommand(nack, new AsyncCallback(OnInternalCommandCompleted), null);
            }
            catch (Exception exception) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(exception, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                SetConnectionState(SmppConnectionState.Closed);
                CloseAllPendingCommands("The socket error occurs.", exception);
            }
        }

        /// <summary>
        /// Completes one body read. A short read advances incomingBytesRead and reads again. Once
        /// the PDU is complete, it is parsed from offset 0 and handled in one of five ways:
        /// response matching, generic_nack handling, an automatic enquire_link reply, the alert or
        /// outbind event, or OnNewSmppCommand.
        /// </summary>
        protected void OnReadCommandBodyCompleted(IAsyncResult asyncResult) {
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine("OnReadIncomingCommandBodyCompleted", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }

            try {
                receiveAsyncResult = null;
                int bytes = Connection.EndReceive(asyncResult);
                if (bytes == 0) {
                    SetConnectionState(SmppConnectionState.Closed);
                    CloseAllPendingCommands("The socket connection has been closed by server.", new SmppException());
                    return;
                }
                else if (bytes < incomingCommandLength - incomingBytesRead) {
                    incomingBytesRead += (uint)bytes;
                    BeginReadCommandBody();
                    return;
                }
                // The receive time feeds the enquire-link, inactivity and response timers.
                Info.MarkLastCommandReceived();

                if (traceSwitch.TraceVerbose) {
                    Trace.WriteLine("Receive Smpp Command:", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    Trace.WriteLine(HexDump.ToString(receiveBuffer, (int)incomingCommandLength), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }
                int num;

                PduItem incomingCommand = PduItem.Parser(receiveBuffer, 0, (int)incomingCommandLength, out num);

                if (traceSwitch.TraceInfo) {
                    Trace.WriteLine(string.Format("Receive Smpp Command: {0}", incomingCommand.CommandId), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                // Responses are matched by sequence number; the lock keeps the lookup, removal and
                // completion consistent with the send path and the timers.
                if (incomingCommand is PduRespItem) {
                    if (traceSwitch.TraceInfo) {
                        Trace.WriteLine("incomingCommand is PduRespItem", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }

                    lock (this) {
                        SmppAsyncResult result = (SmppAsyncResult)outstandingCommands[incomingCommand.SequenceNumber];
                        if (result != null) {
                            // The state update runs before the request completes, so a caller
                            // returning from BindTransmitter or a similar method already sees the
                            // bound state.
                            UpdateStateFromResponse(incomingCommand);
                            outstandingCommands.Remove(incomingCommand.SequenceNumber);
                            result.SmppResponseCommand = incomingCommand;
                            if (RaiseCommandStatusErrors && result.SmppResponseCommand.CommandStatus != SmppCommandStatus.RESPOK) {
                                result.Error = new SmppErrorCommandStatusException(incomingCommand.CommandStatus);
                            }

                            // The request's callback runs on this receive thread under the lock;
                            // ProcessPendingCommands in the finally sends the next queued command
                            // even if the callback throws.
                            try {
                                result.CompleteSynchronously(false);
                            }
                            finally {
                                ProcessPendingCommands();
                            }
                        }
                        else {
                            // A response with no matching outstanding request, for example one
                            // arriving after the response timer removed its request, is answered
                            // with a generic_nack of status InvDftMsgId.
                            SendGenericNack(SmppCommandStatus.InvDftMsgId, incomingCommand.SequenceNumber);
                        }
                    }
                }
                else if (incomingCommand is GenericNack) {
                    if (traceSwitch.TraceInfo) {
                        Trace.WriteLine("incomingCommand is GenericNack", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }

                    // Sequence number 0 means the nack refers to no identifiable request, so it
                    // goes to the event; otherwise it completes the matching request, and a nack
                    // that matches nothing is dropped.
                    if (incomingCommand.SequenceNumber == 0) {
                        try {
                            SmppCommandEventHandler eventHandler = OnGenericNackCommand;
                            if (eventHandler != null) {
                                eventHandler(this, new SmppCommandEventArg(incomingCommand, null));
                            }
                        }
                        catch (Exception exception) {
                            Trace.WriteLine(exception, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                        }
                    }
                    else {
                        lock (this) {
                            SmppAsyncResult result = (SmppAsyncResult)outstandingCommands[incomingCommand.SequenceNumber];
                            if (result != null) {
                                outstandingCommands.Remove(incomingCommand.SequenceNumber);
                                result.SmppResponseCommand = incomingCommand;
                                // Unlike a normal response, a matched generic_nack counts as an
                                // error whatever its status value, whenever
                                // RaiseCommandStatusErrors is true.
                                if (RaiseCommandStatusErrors) {
                                    result.Error = new SmppErrorCommandStatusException(incomingCommand.CommandStatus);
                                }

                                try {
                                    result.CompleteSynchronously(false);
                                }
                                finally {
                                    ProcessPendingCommands();
                                }
                            }
                        }
                    }
                }
                else if (incomingCommand is EnquireLink && AutoEnquireLinkResponse) {
                    if (traceSwitch.TraceInfo) {
                        Trace.WriteLine("incomingCommand is EnquireLink && this.AutoEnquireLinkResponse", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }

                    EnquireLinkResp resp = new EnquireLinkResp();
                    // The reply reuses the incoming sequence number, so the peer can pair it with
                    // its enquire_link.
                    resp.SequenceNumber = incomingCommand.SequenceNumber;
                    BeginExecuteCommand(resp, new AsyncCallback(OnInternalCommandCompleted), null);
                }
                else if (incomingCommand is AlertNotification) {
                    if (traceSwitch.TraceInfo) {
                        Trace.WriteLine("incomingCommand is AlertNotification", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }

                    try {
                        SmppCommandEventHandler eventHandler = OnAlertNotification;
                        if (eventHandler != null) {
                            eventHandler(this, new SmppCommandEventArg(incomingCommand, null));
                        }
                    }
                    catch (Exception exception) {
                        Trace.WriteLine(exception, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }
                }
                else if (incomingCommand is Outbind) {
                    if (traceSwitch.TraceInfo) {
                        Trace.WriteLine("incomingCommand is Outbind", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }

                    try {
                        SmppCommandEventHandler eventHandler = OnOutbindCommand;
                        if (eventHandler != null) {
                            eventHandler(this, new SmppCommandEventArg(incomingCommand, null));
                        }
                    }
                    catch (Exception exception) {
                        Trace.WriteLine(exception, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }
                }
                else {
                    if (traceSwitch.TraceInfo) {
                        Trace.WriteLine("incomingCommand", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }

                    // Bind requests from the peer change the state before subscribers see them.
                    UpdateStateFromRequest(incomingCommand);
                    try {
                        SmppCommandEventHandler eventHandler = OnNewSmppCommand;
                        if (eventHandler != null) {
                            eventHandler(this, new SmppCommandEventArg(incomingCommand, null));
                        }
                    }
                    catch (Exception exception) {
                        Trace.WriteLine(exception, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }
                }
            }
            catch (NeedMoreDataException e) {
                if (traceSwitch.TraceInfo) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                SendGenericNack(SmppCommandStatus.InvCmdLen, 0);
            }
            catch (UnknownSmppCommandException e) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                SendGenericNack(SmppCommandStatus.InvCmdId, 0);
            }
            catch (WrongMandatoryParameterException e) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                SendGenericNack(SmppCommandStatus.InvCmdLen, 0);
            }
            catch (WrongOptionalParameterException e) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                SendGenericNack(SmppCommandStatus.OptParNotAllwd, 0);
            }
            catch (SocketException e) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                SetConnectionState(SmppConnectionState.Closed);
                CloseAllPendingCommands("The socket error occurs.", e);
            }
            catch (ObjectDisposedException e) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                SetConnectionState(SmppConnectionState.Closed);
                CloseAllPendingCommands("The socket error occurs.", e);
            }
            catch (Exception e) {
                // Anything unexpected is traced and rethrown, which also ends the receive loop
                // because ContinueReceiving is skipped.
                if (traceSwitch.TraceError) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                throw;
            }
            // Reached after normal handling and after handled parse errors or socket errors;
            // ContinueReceiving itself skips the read once the session is Closed.
            ContinueReceiving();
        }

        /// <summary>
        /// Serializes the head of the queue without removing it, so it is still at the head when
        /// OnSendCommandCompleted dequeues it. CommandLength must match the bytes WriteBuffer
        /// produces, since exactly that many bytes of the stream's buffer are sent.
        /// </summary>
        protected void SendNextCommand() {
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine("SendSmppCommand", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }

            lock (this) {
                if (queuedCommands.Count > 0) {
                    SmppAsyncResult result = (SmppAsyncResult)queuedCommands.Peek();

                    outgoingCommandLength = result.SmppRequestCommand.CommandLength;
                    sendStream.Position = 0;
                    // The writer writes into the shared stream from position 0; older contents
                    // past CommandLength stay in the array but are not sent.
                    result.SmppRequestCommand.WriteBuffer(new BinaryWriter(sendStream, System.Text.Encoding.ASCII));

                    if (traceSwitch.TraceVerbose) {
                        Trace.WriteLine(string.Format("Send Smpp Command: {0} CommandLength: {1}", result.SmppRequestCommand.CommandId, outgoingCommandLength), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                        Trace.WriteLine(HexDump.ToString(sendStream.GetBuffer(), (int)outgoingCommandLength), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }

                    Info.MarkDataBeginSend();
                    sendAsyncResult = Connection.BeginSend(sendStream.GetBuffer(), 0, (int)outgoingCommandLength, SocketFlags.None, new AsyncCallback(OnSendCommandCompleted), this);
                    // If the send completed during BeginSend, the in-flight marker is cleared
                    // here; dequeuing still happens in OnSendCommandCompleted.
                    if (sendAsyncResult.CompletedSynchronously) {
                        sendAsyncResult = null;
                    }
                }
            }
        }

        /// <summary>
        /// Finishes a send. Zero bytes sent closes the session, and a short send throws
        /// SmppException, which the final catch rethrows; in every case the finally clears the send
        /// marker and tries to send the next queued command.
        /// </summary>
        protected void OnSendCommandCompleted(IAsyncResult asyncResult) {
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine("OnSendCommandCompleted", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }


            try {
                int length = Connection.EndSend(asyncResult);
                if (length == 0) {
                    SetConnectionState(SmppConnectionState.Closed);
                    CloseAllPendingCommands("The socket connection has been closed by server.", new SmppException());
                    return;
                }
                else if (length < outgoingCommandLength) {
                    throw new SmppException();
                }

                Info.MarkLastCommandSent();

                lock (this) {
                    SmppAsyncResult result = (SmppAsyncResult)queuedCommands.Peek();
                    queuedCommands.Dequeue();
                    // Commands that expect a response are timestamped for the response timer and
                    // parked in outstandingCommands; all others complete as soon as they are sent.
                    if (result.SmppRequestCommand.CommandInformation.HasResponse) {
                        result.Timestamp = DateTime.Now;
                        // Hashtable.Add throws if a request with the same sequence number is still
                        // outstanding.
                        outstandingCommands.Add(result.SmppRequestCommand.SequenceNumber, result);
                    }
                    else {
                        result.CompleteSynchronously(false);
                    }
                }
            }
            catch (SocketException e) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                SetConnectionState(SmppConnectionState.Closed);
                CloseAllPendingCommands("The socket error occurs.", e);
            }
            catch (ObjectDisposedException e) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }

                SetConnectionState(SmppConnectionState.Closed);
                CloseAllPendingCommands("The socket error occurs.", e);
            }
            catch (Exception e) {
                if (traceSwitch.TraceError) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }
                throw;
            }
            finally {
                lock (this) {
                    sendAsyncResult = null;
                }

                ProcessPendingCommands();
            }
        }

        /// <summary>
        /// Starts a send only when none is in flight. In Async mode the outstanding count must be
        /// below MaximumNumberOfOutstanding: with the default of 10 and 10 unanswered requests, new
        /// commands wait in the queue until a response, nack or timeout removes one and calls this
        /// again. Sync mode sends whenever the wire is free.
        /// </summary>
        protected void ProcessPendingCommands() {
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine("PushNotProcessedCommand", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }

            lock (this) {
                if (sendAsyncResult == null) {
                    if (Mode == SmppConnectionMode.Async) {
                        if (outstandingCommands.Count < MaximumNumberOfOutstanding) {
                            SendNextCommand();
                        }
                    }
                    else if (Mode == SmppConnectionMode.Sync) {
                        SendNextCommand();
                    }
                }
            }
        }

        /// <summary>
        /// In Sync mode a command is refused with CommandAlreadyProcessedException while any other
        /// command is queued or awaiting a response; otherwise it is appended to the queue.
        /// </summary>
        protected SmppAsyncResult RegisterNewCommand(PduItem command, AsyncCallback callback, object state) {
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine(string.Format("RegisterNewCommand Id = '{0}', SequenceNumber='{1}'", command.CommandId, command.SequenceNumber), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }

            SmppAsyncResult asyncResult = null;
            lock (this) {
                if (Mode == SmppConnectionMode.Sync) {
                    if (outstandingCommands.Count != 0 || queuedCommands.Count != 0) {
                        throw new CommandAlreadyProcessedException();
                    }
                }

                asyncResult = new SmppAsyncResult(command, callback, state);
                queuedCommands.Enqueue(asyncResult);
            }
            return asyncResult;
        }

        /// <summary>
        /// Runs on a thread-pool thread every second. Open sessions check the session-init and
        /// response timeouts, and bound sessions check the enquire-link, inactivity and response
        /// timeouts. Reading ConnectionState here also detects a dropped socket.
        /// </summary>
        private void OnTimerCallback(object state) {
            if (traceSwitch.TraceVerbose) {
                Trace.WriteLine(string.Format("OnTimerCallback ConnectionState = {0}", ConnectionState), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }
            switch (ConnectionState) {
                case SmppConnectionState.NotSpecified:
                case SmppConnectionState.Closed:
                break;

                case SmppConnectionState.Open:
                RunSessionInitTimer();
                RunResponseTimer();
                break;

                case SmppConnectionState.Transmitter:
                case SmppConnectionState.Receiver:
                case SmppConnectionState.Transceiver:
                RunEnquireLinkTimer();
                RunInactivityTimer();
                RunResponseTimer();
                break;
            }
        }

        /// <summary>
        /// Closes the session if a send has been in flight for longer than sendDataTimeout seconds
        /// since Info.DataBeginSend.
        /// </summary>
        private void RunSendDataTimer() {
            if (sendDataTimeout > 0 && sendAsyncResult != null) {
                if ((DateTime.Now - Info.DataBeginSend).TotalSeconds > sendDataTimeout) {
                    if (traceSwitch.TraceInfo) {
                        Trace.WriteLine(string.Format("RunSendDataTimer ConnectionState = {0}", ConnectionState), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }
                    SetConnectionState(SmppConnectionState.Closed);
                    CloseAllPendingCommands("The session init timeout.", new SessionInitTimeoutException());
                }
            }
        }

        /// <summary>
        /// Closes the session if a receive has been pending for longer than receiveDataTimeout
        /// seconds since Info.DataBeginReceive.
        /// </summary>
        private void RunReceiveDataTimer() {
            if (receiveDataTimeout > 0 && receiveAsyncResult != null) {
                if ((DateTime.Now - Info.DataBeginReceive).TotalSeconds > receiveDataTimeout) {
                    if (traceSwitch.TraceInfo) {
                        Trace.WriteLine(string.Format("RunReceiveDataTimeout ConnectionState = {0}", ConnectionState), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }
                    SetConnectionState(SmppConnectionState.Closed);
                    CloseAllPendingCommands("The session init timeout.", new SessionInitTimeoutException());
                }
            }
        }

        /// <summary>
        /// Runs only while the session is Open: if no bind has succeeded within sessionInitTimeout
        /// seconds of Info.Opened, the session closes. Example: with a timeout of 30, a session
        /// opened 31 seconds ago is closed on this tick.
        /// </summary>
        private void RunSessionInitTimer() {
            if (sessionInitTimeout > 0) {
                if ((DateTime.Now - Info.Opened).TotalSeconds > sessionInitTimeout) {
                    if (traceSwitch.TraceInfo) {
                        Trace.WriteLine(string.Format("RunSessionInitTimer ConnectionState = {0}", ConnectionState), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }
                    SetConnectionState(SmppConnectionState.Closed);
                    CloseAllPendingCommands("The session init timeout.", new SessionInitTimeoutException());
                }
            }
        }

        /// <summary>
        /// Sends an enquire_link when nothing awaits a response and neither direction has carried a
        /// PDU for enquireLinkTimeout seconds. Example: with a timeout of 30, the last receive 40
        /// seconds ago and the last send 35 seconds ago, 35 &gt; 30, so one is sent. Sending it
        /// refreshes the last-send time, so the next one waits for another 30 seconds of silence.
        /// </summary>
        private void RunEnquireLinkTimer() {
            if (enquireLinkTimeout > 0 && outstandingCommands.Count == 0) {
                DateTime dateTime = (Info.LastCommandReceived > Info.LastCommandSent) ? Info.LastCommandReceived : Info.LastCommandSent;
                if ((DateTime.Now - dateTime).TotalSeconds > enquireLinkTimeout) {
                    if (traceSwitch.TraceInfo) {
                        Trace.WriteLine(string.Format("RunEnquireLinkTimer ConnectionState = {0}", ConnectionState), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                    }

                    try {
                        EnquireLink enquireLink = new EnquireLink();

                        BeginExecuteCommand(enquireLink, new AsyncCallback(OnInternalCommandCompleted), null);
                    }
                    catch (Exception exception) {
                        if (traceSwitch.TraceWarning) {
                            Trace.WriteLine(exception, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                        }

                        SetConnectionState(SmppConnectionState.Closed);
                        CloseAllPendingCommands("The enquire link timer failed.", exception);
                    }
                }
            }
        }

        /// <summary>
        /// When no command is queued or outstanding and no PDU has moved for inactivityTimeout
        /// seconds, starts an unbind; its response closes the session through
        /// UpdateStateFromResponse.
        /// </summary>
        private void RunInactivityTimer() {
            if (inactivityTimeout > 0) {
                lock (this) {
                    if (outstandingCommands.Count == 0 && queuedCommands.Count == 0) {
                        DateTime dateTime = (Info.LastCommandReceived > Info.LastCommandSent) ? Info.LastCommandReceived : Info.LastCommandSent;
                        if ((DateTime.Now - dateTime).TotalSeconds > inactivityTimeout) {
                            if (traceSwitch.TraceInfo) {
                                Trace.WriteLine(string.Format("RunInactivityTimer ConnectionState = {0}", ConnectionState), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                            }
                            try {
                                BeginUnbind(new AsyncCallback(OnInternalCommandCompleted), null);
                            }
                            catch (Exception exception) {
                                if (traceSwitch.TraceWarning) {
                                    Trace.WriteLine(exception, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                                }

                                SetConnectionState(SmppConnectionState.Closed);
                                CloseAllPendingCommands("The enquire link timer failed.", exception);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when responses are awaited and nothing at all has been received for
        /// responseTimeout seconds. It then fails the first outstanding request older than the
        /// timeout with ResponseTimeoutException and stops, so several stale requests expire one
        /// per tick.
        /// </summary>
        private void RunResponseTimer() {
            if (responseTimeout > 0) {
                lock (this) {
                    if (outstandingCommands.Count > 0) {
                        TimeSpan span = DateTime.Now - Info.LastCommandReceived;
                        if (span.TotalSeconds > responseTimeout) {
                            if (traceSwitch.TraceInfo) {
                                Trace.WriteLine(string.Format("RunResponseTimer ConnectionState = {0}", ConnectionState), "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                            }

                            foreach (SmppAsyncResult result in outstandingCommands.Values) {
                                // A MinValue timestamp means the request was never stamped when
                                // its send completed, so it is skipped.
                                if (result.Timestamp != DateTime.MinValue && (DateTime.Now - result.Timestamp).TotalSeconds > responseTimeout) {
                                    outstandingCommands.Remove(result.SmppRequestCommand.SequenceNumber);
                                    result.Error = new ResponseTimeoutException();
                                    result.CompleteSynchronously(false);

                                    // The loop breaks right after removing the entry, so
                                    // enumeration never continues over the changed Hashtable; the
                                    // freed slot lets a queued command go out.
                                    ProcessPendingCommands();
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Closes the session and fails pending commands with the message "Connection Disposed";
        /// exceptions from closing are traced and swallowed, so they do not escape Dispose.
        /// </summary>
        public void Dispose() {
            if (traceSwitch.TraceInfo) {
                Trace.WriteLine("Dispose", "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
            }
            
            try {
                SetConnectionState(SmppConnectionState.Closed);
                CloseAllPendingCommands("Connection Disposed", new SmppException());
            }
            catch (Exception e) {
                if (traceSwitch.TraceWarning) {
                    Trace.WriteLine(e, "Prirador.Sharepoint.Activities.Net.Smpp.SmppConnection");
                }
            }
        }
        #endregion
    }
}
