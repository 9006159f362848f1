/*
 * Turns a byte stream into XMPP stream events and sends text back over it. Bind first replays any
 * bytes already received before this object took over. It then starts a read loop in which each
 * completed read is decoded, fed to the XML parser and dispatched as OpenStream, NewElement or
 * CloseStream. Reads can be paused and restarted under SyncRoot. AuthenticateAsServer or
 * AuthenticateAsClient swaps InnerStream for an SslStream so later reads and writes are encrypted.
 * Moving StreamState to Closed raises StateChanged and then closes the inner stream, which ends
 * the loop.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Net.Security;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    #region XmppWorkerStream

    public class XmppWorkerStream : IDisposable
    {
        #region Events

        public event OpenStreamEventHandler OpenStream;

        public event NewElementEventHandler NewElement;

        public event CloseStreamEventHandler CloseStream;

        public event EventHandler StateChanged;

        public event XmppWorkerStreamErrorEventHandler Error;

        #endregion

        #region Fields

        private Stream innerStream;
        private XmppWorkerStreamState state;
        private bool tls;
        /// <summary>
        /// Bytes already read from the connection before this object took over. Bind replays them
        /// from preReceivedOffset for preReceivedBytes bytes.
        /// </summary>
        private byte[] preReceivedBuffer;
        private int preReceivedBytes;
        private int preReceivedOffset;
        /// <summary>
        /// Every read lands at offset 0 of this buffer, and bytesReceived says how much of it is
        /// valid for ParseIncomingData.
        /// </summary>
        private byte[] inBuffer;
        private int bytesReceived;
        private int bufferSize = 10240;
        private Encoding encoding = Encoding.UTF8;
        private ILightXmlParser xmlParser = new XmlParser();
        /// <summary>
        /// Created lazily and kept across reads so a multibyte character split between two reads is
        /// still decoded. Changing Encoding discards it.
        /// </summary>
        private Decoder decoder;
        /// <summary>
        /// True while a read is pending or about to be issued. BeginReceive sets it false when it
        /// stops because of suspension, which tells ResumeReceive to restart the loop.
        /// </summary>
        private bool receiverActive = true;
        private bool suspended;
        private X509Certificate serverCertificate;

        /// <summary>
        /// LastActivityTime falls back to this value before any read or send completes. The two
        /// MinValue timestamps mean that nothing has completed yet.
        /// </summary>
        private DateTime creationTime = DateTime.Now;
        private DateTime lastReadCompletedTime = DateTime.MinValue;
        private DateTime lastSendCompletedTime = DateTime.MinValue;

        #endregion

        #region Constructors

        public XmppWorkerStream(Stream workerInnerStream)
          : this(workerInnerStream, 10240)
        {
        }

        /// <summary>
        /// The buffer size must stay positive, because BeginRead asks for BufferSize bytes into
        /// InBuffer, which is allocated at exactly that length.
        /// </summary>
        public XmppWorkerStream(Stream workerInnerStream, int bufferSize)
        {
            this.InnerStream = workerInnerStream;
            this.bufferSize = bufferSize;

            inBuffer = new byte[bufferSize];
        }

        #endregion

        #region Properties

        /// <summary>
        /// Locking uses the instance itself, so outside code that locks this object also contends
        /// with the suspend and resume logic.
        /// </summary>
        public Object SyncRoot
        {
            get
            {
                return this;
            }
        }

        public Stream InnerStream
        {
            get { return innerStream; }
            protected set { innerStream = value; }
        }

        public X509Certificate ServerCertificate
        {
            get { return serverCertificate; }
            set { serverCertificate = value; }
        }

        protected int BufferSize
        {
            get { return bufferSize; }
        }

        public bool IsTlsSession
        {
            get { return tls; }
        }

        /// <summary>
        /// Stream creation time.
        /// </summary>
        public DateTime CreationTime
        {
            get { return creationTime; }
        }

        public DateTime LastReadCompletedTime
        {
            get { return lastReadCompletedTime; }
            private set { lastReadCompletedTime = value; }
        }

        public DateTime LastSendCompletedTime
        {
            get { return lastSendCompletedTime; }
            private set { lastSendCompletedTime = value; }
        }

        public DateTime LastActivityTime
        {
            get
            {
                // Returns the latest of the three times. For example, created at T, last read at
                // T+5s and no send gives T+5s. With neither a read nor a send, both are MinValue,
                // the else branch fails and CreationTime is returned.
                if (LastReadCompletedTime > LastSendCompletedTime)
                {
                    if (LastReadCompletedTime > CreationTime)
                    {
                        return LastReadCompletedTime;
                    }
                }
                else if (LastSendCompletedTime > CreationTime)
                {
                    return LastSendCompletedTime;
                }

                return CreationTime;
            }
        }

        /// <summary>
        /// Stream state. See <see cref="XmppWorkerStreamState">XmppWorkerStreamState</see> for more info.
        /// On a remote close of a stream returns <B>Closed</B>.
        /// </summary>
        public XmppWorkerStreamState StreamState
        {
            get { return state; }
            private set
            {
                // Setting the same state again does nothing, so StateChanged fires once per real
                // transition.
                if (state != value)
                {
                    state = value;

                    // Handlers run before the switch, so on Closed they see the new state while
                    // InnerStream is still open.
                    RaiseStateChanged();

                    switch (StreamState)
                    {
                        case XmppWorkerStreamState.Init:
                            break;

                        case XmppWorkerStreamState.Bind:
                            break;

                        case XmppWorkerStreamState.Open:
                            break;

                        case XmppWorkerStreamState.Closed:
                            // Entering Closed is what closes InnerStream. Close and the read error
                            // paths rely on this rather than closing the stream themselves.
                            Dispose();
                            break;
                    }
                }
            }
        }

        public Encoding Encoding
        {
            get { return encoding; }
            // The decoder is cleared so the next ParseIncomingData builds one for the new
            // encoding. Any partial character held by the old decoder is dropped.
            protected set { encoding = value; decoder = null; }
        }

        protected ILightXmlParser Parser
        {
            get { return xmlParser; }
        }

        public byte[] PreReceivedBuffer
        {
            get { return preReceivedBuffer; }
            set { preReceivedBuffer = value; }
        }

        /// <summary>
        /// Number of pre-received bytes.
        /// </summary>
        public int PreReceivedBytes
        {
            get { return preReceivedBytes; }
            set { preReceivedBytes = value; }
        }

        /// <summary>
        /// Pre-Received data offset.
        /// </summary>
        public int PreReceivedOffset
        {
            get { return preReceivedOffset; }
            set { preReceivedOffset = value; }
        }

        public byte[] InBuffer
        {
            get { return inBuffer; }
        }

        public int BytesReceived
        {
            get { return bytesReceived; }
            protected set { bytesReceived = value; }
        }

        #endregion

        #region Event handlers

        protected void RaiseStateChanged()
        {
            // Each event goes through a private Raise method that calls a protected virtual On
            // method, so a subclass can intercept events by overriding the On method.
            OnStateChanged();
        }

        protected virtual void OnStateChanged()
        {
            if (StateChanged != null)
            {
                StateChanged(this, EventArgs.Empty);
            }
        }

        private void RaiseOnOpenStream(string xmlChunk)
        {
            OnOpenStream(xmlChunk);
        }

        protected virtual void OnOpenStream(string xmlChunk)
        {
            if (OpenStream != null)
            {
                OpenStream(this, new XmppWorkerStreamEventArgs(xmlChunk));
            }
        }

        private void RaiseOnNewElement(string xmlChunk)
        {
            OnNewElement(xmlChunk);
        }

        protected virtual void OnNewElement(string xmlChunk)
        {
            if (NewElement != null)
            {
                NewElement(this, new XmppWorkerStreamEventArgs(xmlChunk));
            }
        }

        private void RaiseOnCloseStream(string xmlChunk)
        {
            OnCloseStream(xmlChunk);
        }

        protected virtual void OnCloseStream(string xmlChunk)
        {
            if (CloseStream != null)
            {
                CloseStream(this, new XmppWorkerStreamEventArgs(xmlChunk));
            }
        }

        private void RaiseOnError(Exception ex)
        {
            // Every error is traced before handlers run, even when no handler is attached.
            Trace.WriteLine("XmppWorkerStream:RaiseError ex = " + ex);
            OnError(ex);
        }

        protected virtual void OnError(Exception ex)
        {
            if (Error != null)
            {
                Error(this, new XmppWorkerStreamErrorEventArgs(ex));
            }
        }

        #endregion Event handlers

        #region Public Methods

        public void Bind()
        {
            // The state becomes Bind before replay. If the replayed bytes contain the stream root,
            // ParseIncomingData moves it on to Open.
            StreamState = XmppWorkerStreamState.Bind;

            if (PreReceivedBuffer != null)
            {
                int pos = PreReceivedOffset;
                int bytesLeft = PreReceivedBytes;

                while (bytesLeft > 0)
                {
                    // Copy bytes to InBuffer using blocks sized by "InBuffer.Length"
                    int length = Math.Min(bytesLeft, InBuffer.Length);

                    Buffer.BlockCopy(
                        PreReceivedBuffer,
                        pos,
                        InBuffer,
                        0,
                        length);

                    BytesReceived = length;

                    ParseIncomingData();

                    pos += length;
                    bytesLeft -= length;
                }
            }

            // Live reads start only after the replay, so pre-received bytes are always parsed
            // ahead of new ones.
            BeginReceive();

            OnBind();
        }

        protected virtual void OnBind()
        {
        }

        /// <summary>
        /// Returns the fields to their constructor defaults for reuse. InnerStream is dropped
        /// without being closed, and the buffer size goes back to 10240 whatever the constructor
        /// was given. PreReceived values and event subscriptions are left as they are.
        /// </summary>
        public void Unbind()
        {
            this.innerStream = null;
            this.state = XmppWorkerStreamState.Init;
            this.tls = false;
            this.bufferSize = 10240;
            this.encoding = Encoding.UTF8;
            this.decoder = null;
            this.inBuffer = new byte[this.bufferSize];
            this.bytesReceived = 0;
            this.xmlParser = new XmlParser();
            this.receiverActive = true;
            this.suspended = false;
            this.serverCertificate = null;
            this.creationTime = DateTime.Now;
            this.lastReadCompletedTime = DateTime.MinValue;
            this.lastSendCompletedTime = DateTime.MinValue;
        }

        /// <summary>
        /// Only sets the flag. A read already pending still completes and is parsed, and the loop
        /// stops when BeginReceive next runs.
        /// </summary>
        public void SuspendReceive()
        {
            lock (SyncRoot)
            {
                suspended = true;
            }
        }

        public bool IsSuspended
        {
            get { return suspended; }
        }

        public void ResumeReceive()
        {
            lock (SyncRoot)
            {
                // If the loop never stopped (a read was still pending), clearing the flag is
                // enough for it to carry on. Only a stopped loop is started again here.
                if (suspended)
                {
                    suspended = false;

                    if (!receiverActive)
                    {
                        receiverActive = true;

                        BeginReceive();
                    }
                    else
                    {
                        Trace.WriteLine("XmppWorkerStream:ResumeReceive ReceiverIsActive !!!");
                    }
                }
            }
        }

        #endregion

        #region Other methods

        protected void BeginReceive()
        {
            IAsyncResult result;

            lock (SyncRoot)
            {
                // Stopping here leaves no read pending. receiverActive = false records this so
                // ResumeReceive knows it must call BeginReceive.
                if (suspended)
                {
                    receiverActive = false;
                    return;
                }
            }

            while (true)
            {
                try
                {
                    // When the read completes synchronously, OnReadCompleted has already run on
                    // this thread and skipped re-arming. This loop then issues the next read,
                    // which avoids recursion through the callback.
                    result = InnerStream.BeginRead(InBuffer, 0, BufferSize, new AsyncCallback(this.OnReadCompleted), this);

                    if (result.CompletedSynchronously)
                    {
                        lock (SyncRoot)
                        {
                            if (suspended)
                            {
                                receiverActive = false;
                                break;
                            }
                        }

                        // This can occur when there are too many messages in the input buffer
                        // which causes the incoming data to be buffered instead of being really
                        // read synchronously. Continue reading data asynchronously.
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                    // A failure to start a read closes the stream, and the break below ends the
                    // loop.
                    Close();
                }

                // Reached once a read is pending asynchronously. Its callback issues the next
                // read.
                break;
            }
        }

        protected void OnReadCompleted(IAsyncResult result)
        {
            LastReadCompletedTime = DateTime.Now;

            try
            {
                // Zero bytes means the peer closed the connection. The IOException below routes
                // that into the same Close path as a broken connection.
                BytesReceived = InnerStream.EndRead(result);

                if (BytesReceived == 0)
                {
                    // End read operation returns the bytes count
                    // or 0 if the end of the stream has been reached.
                    throw new IOException("The end of the stream.");
                }
                else
                {
                    ParseIncomingData();
                }

                // Re-arms only for asynchronous completions, because synchronous ones are
                // continued by the loop in BeginReceive. The checks stop reading once the stream
                // has been closed, including by a handler during parsing.
                if (InnerStream != null &&
                    state != XmppWorkerStreamState.Closed &&
                    !result.CompletedSynchronously)
                {
                    BeginReceive();
                }
            }
            catch (IOException ioe)
            {
                Trace.WriteLine(ioe, "XmppWorkerStream");
                // Transport failures and use of a closed stream end the session by moving to
                // Closed.
                Close();
            }
            catch (ObjectDisposedException ode)
            {
                Trace.WriteLine(ode, "XmppWorkerStream");
                Close();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, "XmppWorkerStream");
                // Any other failure, such as a parser error or an unsupported encoding, is
                // reported through Error. The read is not re-armed, so receiving stops while the
                // stream stays open.
                RaiseOnError(ex);
            }
        }

        protected void ParseIncomingData()
        {
            // Convert bytes to string. String length can be > or < than bytesReceived
            if (this.decoder == null)
            {
                this.decoder = this.Encoding.GetDecoder();
            }
            // The decoder may hold back trailing bytes of an incomplete character. For example,
            // two bytes of a three-byte UTF-8 character at the end of one read yield no char until
            // the next read supplies the third.
            char[] chars = new char[this.decoder.GetCharCount(this.InBuffer, 0, this.BytesReceived)];
            int charCount = this.decoder.GetChars(this.InBuffer, 0, this.BytesReceived, chars, 0);
            string xmlString = new string(chars, 0, charCount);

            Trace.WriteLine(xmlString, "In");

            string trimmedXml = xmlString.Trim();
            // Whitespace-only data before anything has been parsed is skipped. Once parsing has
            // begun, whitespace is pushed like any other text.
            if (this.Parser.IsInitialState && trimmedXml == string.Empty)
            {
                // Ignore calls to the receive call back function for white space
                // if the response xml has not yet been received
                return;
            }

            this.Parser.Push(xmlString);

            // One push can yield several complete items, or none if an element is still
            // incomplete. The parser keeps the remainder for the next push.
            while (this.Parser != null && this.Parser.Read())
            {
                switch (this.Parser.ElementType)
                {
                    case XmlElementType.XmlDeclaration:
                        // <?xml version='1.0' encoding='UTF-8'?>
                        MatchCollection parameterCollection = Regex.Matches(
                            this.Parser.XmlValue,
                            "(?<parameter>(?<key>\\w+)=((\"|')(?<value>[^\"']*)(\"|')))");
                        if (parameterCollection.Count > 0)
                        {
                            foreach (Match parameterMatch in parameterCollection)
                            {
                                string key = parameterMatch.Groups["key"].Value;
                                string value = parameterMatch.Groups["value"].Value;

                                switch (key)
                                {
                                    case "encoding":
                                        try
                                        {
                                            // A later encoding applies only to data decoded
                                            // afterwards. Characters already decoded in this
                                            // buffer used the old encoding.
                                            this.Encoding = Encoding.GetEncoding(value);
                                        }
                                        catch (Exception ex)
                                        {
                                            // An encoding name the platform does not know becomes
                                            // an XMPP stream error, which is reported through
                                            // Error by OnReadCompleted.
                                            throw new XmppStreamErrorException(XmppStreamErrorCondition.UnsupportedEncoding, ex.Message);
                                        }
                                        break;
                                }
                            }
                        }
                        break;

                    case XmlElementType.Root:
                        // Open Root <stream:stream>
                        this.StreamState = XmppWorkerStreamState.Open;
                        this.RaiseOnOpenStream(this.Parser.XmlValue);
                        break;

                    case XmlElementType.Stanza:
                        // Xml Stanza
                        this.RaiseOnNewElement(this.Parser.XmlValue);
                        break;

                    case XmlElementType.EndRoot:
                        // Close Root.
                        this.RaiseOnCloseStream(this.Parser.XmlValue);
                        break;

                    default:
                        throw new Exception(string.Format("Unsupported XmlElementType: {0}.", this.Parser.ElementType));
                }
            }
        }

        #endregion Other methods

        #region Public Methods

        public IAsyncResult BeginSend(string xmlChunk, AsyncCallback callback, object state)
        {
            Trace.WriteLine(xmlChunk, "Out");

            // Text is encoded with the current Encoding, the same one incoming data is decoded
            // with.
            byte[] buffer = Encoding.GetBytes(xmlChunk);

            return InnerStream.BeginWrite(buffer, 0, buffer.Length, callback, state);
        }

        public void EndSend(IAsyncResult result)
        {
            // The timestamp is taken before EndWrite, so it is updated even when the write then
            // throws.
            LastSendCompletedTime = DateTime.Now;
            InnerStream.EndWrite(result);
        }

        /// <summary>
        /// A blocking send: EndSend waits for the write to finish and rethrows its failure.
        /// </summary>
        public void Send(string xmlChunk)
        {
            IAsyncResult result = BeginSend(xmlChunk, null, null);
            EndSend(result);
        }

        #endregion

        #region Public

        public void Dispose()
        {
            try
            {
                // Failures are traced rather than thrown, so Dispose can run from the state
                // setter. A null InnerStream also ends up in the catch.
                InnerStream.Close();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, "XmppWorkerStream");
            }
        }

        public void Close()
        {
            // Repeated calls do nothing, so StateChanged and Dispose run only once per session.
            if (StreamState != XmppWorkerStreamState.Closed)
            {
                StreamState = XmppWorkerStreamState.Closed;
            }
        }

        public void ResetParser()
        {
            // Discards whatever the parser has buffered, so later input is parsed without the
            // earlier document's state.
            Parser.Reset();
        }

        #endregion

        #region SSL

        public void AuthenticateAsServer()
        {
            // The handshake reads and writes InnerStream directly, so a read loop active on the
            // same stream at that time would take handshake bytes.
            SslStream sslStream = new SslStream(InnerStream);
            // ServerCertificate must already be set. No client certificate is requested, TLS 1.0
            // through 1.2 are allowed, and revocation is checked.
            sslStream.AuthenticateAsServer(ServerCertificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, true);

            // These lines run only after a successful handshake. A failed one throws and leaves
            // the plain stream and tls unchanged.
            this.tls = true;
            this.InnerStream = sslStream;
        }

        public void AuthenticateAsClient(string host)
        {
            if (host == null)
            {
                throw new ArgumentNullException("host");
            }

            // The inner stream stays owned by the SslStream (leaveInnerStreamOpen is false), so
            // closing InnerStream later also closes the underlying connection.
            SslStream sslStream = new SslStream(
                InnerStream,
                false,
                new RemoteCertificateValidationCallback(this.ValidateCert),
                null);  
          
            // The server name must match the name on the server certificate.
            sslStream.AuthenticateAsClient(host);

            this.tls = true;
            this.InnerStream = sslStream;
        }

        private bool ValidateCert(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Any policy error, such as a name mismatch, an untrusted chain or a missing
            // certificate, rejects the server and makes AuthenticateAsClient throw.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                // Good certificate.
                return true;
            }

            Trace.WriteLine(string.Format("Certificate error: {0}", sslPolicyErrors));

            return false;
        }

        /// <summary>
        /// Traces the negotiated cipher, hash, key exchange and protocol of an authenticated
        /// SslStream.
        /// </summary>
        private static void DisplaySecurityLevel(
            SslStream stream)
        {
            Trace.WriteLine(string.Format("Cipher: {0} strength {1}",
                stream.CipherAlgorithm, stream.CipherStrength));
            Trace.WriteLine(string.Format("Hash: {0} strength {1}",
                stream.HashAlgorithm, stream.HashStrength));
            Trace.WriteLine(string.Format("Key exchange: {0} strength {1}",
                stream.KeyExchangeAlgorithm, stream.KeyExchangeStrength));
            Trace.WriteLine(string.Format("Protocol: {0}",
                stream.SslProtocol));
        }

        /// <summary>
        /// Traces whether the SslStream is authenticated, in which role, and whether it is signed
        /// and encrypted.
        /// </summary>
        private static void DisplaySecurityServices(
            SslStream stream)
        {
            Trace.WriteLine(string.Format("Is authenticated: {0} as server? {1}",
                stream.IsAuthenticated, stream.IsServer));
            Trace.WriteLine(string.Format("IsSigned: {0}",
                stream.IsSigned));
            Trace.WriteLine(string.Format("Is Encrypted: {0}",
                stream.IsEncrypted));
        }

        /// <summary>
        /// Traces whether the SslStream can read, write and time out.
        /// </summary>
        private static void DisplayStreamProperties(
            SslStream stream)
        {
            Trace.WriteLine(string.Format("Can read: {0}, write {1}",
                stream.CanRead, stream.CanWrite));
            Trace.WriteLine(string.Format("Can timeout: {0}",
                stream.CanTimeout));
        }

        private static void DisplayCertificateInformation(
            SslStream stream)
        {
            Trace.WriteLine(string.Format("Certificate revocation list checked: {0}",
                    stream.CheckCertRevocationStatus));

            // Either certificate is null when that side presented none, so each is checked before
            // its subject and validity are traced.
            X509Certificate localCertificate = stream.LocalCertificate;
            if (stream.LocalCertificate != null)
            {
                Trace.WriteLine(string.Format("Local cert was issued to {0} and is valid from {1} until {2}.",
                    localCertificate.Subject,
                    localCertificate.GetEffectiveDateString(),
                    localCertificate.GetExpirationDateString()));
            }
            else
            {
                Trace.WriteLine(string.Format("Local certificate is null."));
            }

            // Display the properties of the remote certificate.
            X509Certificate remoteCertificate = stream.RemoteCertificate;
            if (stream.RemoteCertificate != null)
            {
                Trace.WriteLine(string.Format("Remote cert was issued to {0} and is valid from {1} until {2}.",
                    remoteCertificate.Subject,
                    remoteCertificate.GetEffectiveDateString(),
                    remoteCertificate.GetExpirationDateString()));
            }
            else
            {
                Trace.WriteLine(string.Format("Remote certificate is null."));
            }
        }

        #endregion
    }
    #endregion

    #region EventArgs classes

    public class XmppWorkerStreamErrorEventArgs : EventArgs
    {
        #region Fields

        private Exception error;

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves Error null, so handlers must allow for a missing exception.
        /// </summary>
        public XmppWorkerStreamErrorEventArgs()
        {
        }

        public XmppWorkerStreamErrorEventArgs(Exception error)
        {
            this.error = error;
        }

        #endregion

        #region Properties

        public Exception Error
        {
            get { return error; }
        }

        #endregion
    }

    /// <summary>
    /// Carries the text the parser returned for one stream item: the opening root tag, one complete
    /// stanza or the closing root tag.
    /// </summary>
    public class XmppWorkerStreamEventArgs : EventArgs
    {
        #region Fields

        private string xmlChunk;

        #endregion

        #region Constructors

        public XmppWorkerStreamEventArgs(string xmlChunk)
        {
            this.xmlChunk = xmlChunk;
        }

        #endregion

        #region Properties

        public string XmlChunk
        {
            get { return xmlChunk; }
        }

        #endregion
    }

    #endregion
}
