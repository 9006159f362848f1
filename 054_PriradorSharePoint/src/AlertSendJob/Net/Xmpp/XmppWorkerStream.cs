/*
 * Turns a byte stream into XMPP stream events and sends XML text over it. Bind first parses any
 * pre-received bytes, then starts an asynchronous read loop. Each completed read is decoded with
 * the current Encoding and pushed into the parser, and every complete item raises OpenStream,
 * NewElement or CloseStream. SuspendReceive and ResumeReceive pause and restart that loop through
 * flags shared under the SyncRoot lock. The TLS methods swap InnerStream for an SslStream over it.
 * Moving StreamState to Closed raises StateChanged and then closes the inner stream.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

using Prirador.SharePoint.AlertSendJob.Net.Xmpp.X;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public class XmppWorkerStream : IDisposable
    {
        private Stream _innerStream;
        /// <summary>
        /// Moves from Init to Bind in Bind and to Open when the stream root arrives; only Close
        /// sets Closed.
        /// </summary>
        private XmppWorkerStreamState _streamState = XmppWorkerStreamState.Init;
        private bool _isTlsSession = false;

        private int _bufferSize = 10 * 1024;
        private Encoding _encoding = Encoding.UTF8;
        /// <summary>
        /// Created lazily from Encoding in ParseIncomingData and cleared whenever Encoding is set.
        /// </summary>
        private Decoder _decoder;
        private X509Certificate _serverCertificate;

        private ILightXmlParser _parser = new XmlParser();

        /// <summary>
        /// False only when the read loop stopped because receiving was suspended, which tells
        /// ResumeReceive it must start a new read. It stays true while a read is or may be pending.
        /// </summary>
        private bool _needStartNewReceive = true;

        /// <summary>
        /// Every read lands at offset 0 of this buffer, and BytesReceived gives its valid length,
        /// so a chunk must be parsed before the next read overwrites it.
        /// </summary>
        private byte[] _inBuffer;
        private int _bytesReceived = 0;

        private bool _isSuspended = false;

        private DateTime _creationTime = DateTime.Now;

        private DateTime _lastReadCompletedTime = DateTime.MinValue;
        private DateTime _lastSendCompletedTime = DateTime.MinValue;

        public event OpenStreamEventHandler OpenStream;
        public event NewElementEventHandler NewElement;
        public event CloseStreamEventHandler CloseStream;
        public event EventHandler StateChanged;
        public event XmppWorkerStreamErrorEventHandler Error;

        public XmppWorkerStream(Stream stream)
            : this(stream, 10 * 1024)
        {
		}

        public XmppWorkerStream(Stream stream, int bufferSize)
        {
            this.InnerStream = stream;
            _bufferSize = bufferSize;
            // The receive buffer is allocated once here at the requested size, and BeginReceive
            // reads up to BufferSize bytes into it.
            _inBuffer = new byte[_bufferSize];
        }

        /// <summary>
        /// Returns the instance itself, so outside code that locks on the stream shares the lock
        /// used by the suspend and receive logic.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return this;
            }
        }

        public Stream InnerStream
        {
            get
            {
                return _innerStream;
            }

            protected set
            {
                _innerStream = value;
            }
        }

        /// <summary>
        /// Gets or sets the server certificate to use for SSL negotiation.
        /// </summary>
        public X509Certificate ServerCertificate
        {
            get
            {
                return _serverCertificate;
            }

            set
            {
                _serverCertificate = value;
            }
        }

        protected int BufferSize
        {
            get
            {
                return _bufferSize;
            }
        }

        public bool IsTlsSession
        {
            get
            {
                return _isTlsSession;
            }
        }

        public DateTime CreationTime
        {
            get
            {
                return _creationTime;
            }
        }

        public DateTime LastReadCompletedTime
        {
            get
            {
                return _lastReadCompletedTime;
            }

            private set
            {
                _lastReadCompletedTime = value;
            }
        }

        public DateTime LastSendCompletedTime
        {
            get
            {
                return _lastSendCompletedTime;
            }

            private set
            {
                _lastSendCompletedTime = value;
            }
        }

        public DateTime LastActivityTime
        {
            get
            {
                // Picks the later of the last read and the last send, but never returns anything
                // before CreationTime. Example: created 10:00, last read 10:05 and last send 10:03
                // gives 10:05. If neither has happened, both are MinValue and CreationTime is
                // returned. Equal read and send times take the else branch.
                if (LastReadCompletedTime > LastSendCompletedTime)
                {
                    if (LastReadCompletedTime > CreationTime)
                    {
                        return LastReadCompletedTime;
                    }
                }
                else
                {
                    if (LastSendCompletedTime > CreationTime)
                    {
                        return LastSendCompletedTime;
                    }
                }

                return CreationTime;
            }
        }

        public XmppWorkerStreamState StreamState
        {
            get
            {
                return _streamState;
            }

            private set
            {
                // Only a real change raises StateChanged. Handlers run before the Closed case
                // closes the inner stream, so they can still see it open.
                if (_streamState != value)
                {
                    _streamState = value;

                    this.RaiseStateChanged();

                    switch (this.StreamState)
                    {
                        case XmppWorkerStreamState.Init:
                        case XmppWorkerStreamState.Bind:
                        case XmppWorkerStreamState.Open:
                            break;
                        case XmppWorkerStreamState.Closed:
                            this.Dispose();
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        public Encoding Encoding
        {
            get
            {
                return _encoding;
            }

            protected set
            {
                _encoding = value;
                // Dropping the decoder makes ParseIncomingData build one for the new encoding on
                // its next call. Bytes the old decoder held for an incomplete character are lost.
                _decoder = null;
            }
        }

        protected ILightXmlParser Parser
        {
            get
            {
                return _parser;
            }
        }

        private byte[] _preReceivedBuffer;
        private int _preReceivedBytes;
        private int _preReceivedOffset;

        /// <summary>
        /// Holds bytes read from the stream before Bind. Bind parses PreReceivedBytes of them
        /// starting at PreReceivedOffset and leaves these properties unchanged.
        /// </summary>
        public byte[] PreReceivedBuffer
        {
            get
            {
                return _preReceivedBuffer;
            }

            set
            {
                _preReceivedBuffer = value;
            }
        }

        public int PreReceivedBytes
        {
            get
            {
                return _preReceivedBytes;
            }

            set
            {
                _preReceivedBytes = value;
            }
        }

        public int PreReceivedOffset
        {
            get
            {
                return _preReceivedOffset;
            }

            set
            {
                _preReceivedOffset = value;
            }
        }

        public byte[] InBuffer
        {
            get
            {
                return _inBuffer;
            }
        }

        public int BytesReceived
        {
            get
            {
                return _bytesReceived;
            }

            protected set
            {
                _bytesReceived = value;
            }
        }

        protected void RaiseStateChanged()
        {
            this.OnStateChanged();
        }

        protected virtual void OnStateChanged()
        {
            if (StateChanged != null)
            {
                StateChanged(this, EventArgs.Empty);
            }
        }

        private void RaiseOpenStream(string xmlChunk)
        {
            this.OnOpenStream(xmlChunk);
        }

        protected virtual void OnOpenStream(string xmlChunk)
        {
            if (OpenStream != null)
            {
                OpenStream(this, new XmppWorkerStreamEventArgs(xmlChunk));
            }
        }

        private void RaiseNewElement(string xmlChunk)
        {
            this.OnNewElement(xmlChunk);
        }

        protected virtual void OnNewElement(string xmlChunk)
        {
            if (NewElement != null)
            {
                NewElement(this, new XmppWorkerStreamEventArgs(xmlChunk));
            }
        }

        private void RaiseCloseStream(string xmlChunk)
        {
            this.OnCloseStream(xmlChunk);
        }

        protected virtual void OnCloseStream(string xmlChunk)
        {
            if (CloseStream != null)
            {
                CloseStream(this, new XmppWorkerStreamEventArgs(xmlChunk));
            }
        }
        private void RaiseError(Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("XmppWorkerStream:RaiseError ex = " + ex);

            this.OnError(ex);
        }

        protected virtual void OnError(Exception ex)
        {
            if (Error != null)
            {
                Error(this, new XmppWorkerStreamErrorEventArgs(ex));
            }
        }
        public void Bind()
        {
            // Bind must be set before parsing, so that a root element in the pre-received bytes
            // moves the state on to Open.
            this.StreamState = XmppWorkerStreamState.Bind;

            if (this.PreReceivedBuffer != null)
            {
                int offset = this.PreReceivedOffset;
                int count = this.PreReceivedBytes;

                // Copies the pre-received bytes through InBuffer in pieces no larger than it,
                // parsing each before the next copy overwrites it. Example: 25,000 bytes with a
                // 10,240-byte buffer go through as 10,240, 10,240 and 4,520.
                while (count > 0)
                {
                    int num = Math.Min(count, this.InBuffer.Length);

                    Buffer.BlockCopy(this.PreReceivedBuffer, offset, this.InBuffer, 0, num);
                    this.BytesReceived = num;

                    this.ParseIncomingData();

                    offset += num;
                    count -= num;
                }
            }

            // The read loop starts only after the pre-received bytes are parsed, which keeps the
            // input in order. OnBind runs last as a hook for subclasses.
            this.BeginReceive();
            this.OnBind();
        }

        protected virtual void OnBind()
        {
        }

        /// <summary>
        /// Puts every field back to its starting value so the object can be bound again. It does
        /// not close the inner stream and raises no StateChanged event. InBuffer is replaced by a
        /// new buffer of the default size.
        /// </summary>
        public void Unbind()
        {
            // Unlike Dispose, this drops the inner stream reference without closing it. Event
            // subscribers and the pre-received buffer fields are kept.
            _innerStream = null;
            _streamState = XmppWorkerStreamState.Init;
            _isTlsSession = false;

            _bufferSize = 10 * 1024;
            _encoding = Encoding.UTF8;
            _decoder = null;
            _inBuffer = new byte[_bufferSize];
            _bytesReceived = 0;
            // A new parser discards any partial XML buffered from the previous stream.
            _parser = new XmlParser();
            _needStartNewReceive = true;
            _isSuspended = false;
            _serverCertificate = null;

            // CreationTime restarts, so LastActivityTime measures from the rebinding.
            _creationTime = DateTime.Now;
            _lastReadCompletedTime = DateTime.MinValue;
            _lastSendCompletedTime = DateTime.MinValue;
        }

        public void SuspendReceive()
        {
            lock (SyncRoot)
            {
                // Only sets the flag. A read already pending still completes and is parsed, and
                // the loop stops at the next BeginReceive.
                _isSuspended = true;
            }
        }

        public bool IsSuspended
        {
            get
            {
                return _isSuspended;
            }
        }

        public void ResumeReceive()
        {
            lock (SyncRoot)
            {
                if (_isSuspended)
                {
                    _isSuspended = false;

                    // A restart happens only when BeginReceive recorded that it stopped. Otherwise
                    // a read is still pending and its completion continues the loop, so starting
                    // another would put two reads on the same InBuffer.
                    if (_needStartNewReceive == false)
                    {
                        _needStartNewReceive = true;

                        BeginReceive();
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("XmppWorkerStream:ResumeReceive ReceiverIsActive !!!");
                    }
                }
            }
        }
        protected void BeginReceive()
        {
            lock (SyncRoot)
            {
                // Under the lock, a stop here pairs with a later ResumeReceive: the false marker
                // tells ResumeReceive to start the loop again.
                if (_isSuspended)
                {
                    _needStartNewReceive = false;
                    return;
                }
            }
            try
            {
                IAsyncResult ar;

                while (true)
                {
                    // When the read completes asynchronously, its callback calls BeginReceive
                    // again, so this loop exits. When it completes synchronously, the callback
                    // skips its restart, so the next read is issued here instead of by recursion,
                    // which would deepen the stack on every buffered read.
                    ar = InnerStream.BeginRead(InBuffer, 0, BufferSize, OnReadCompleted, this);
                    if (ar.CompletedSynchronously == false)
                    {
                        break;
                    }

                    lock (SyncRoot)
                    {
                        // Suspension is rechecked after each synchronous read, leaving the stopped
                        // marker for ResumeReceive.
                        if (_isSuspended)
                        {
                            _needStartNewReceive = false;
                            break;
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                // A failure to start a read, such as on a closed stream, ends the connection
                // through Close.
                System.Diagnostics.Trace.WriteLine(ex);

                this.Close();
            }
        }
        /// <summary>
        /// Called when an asynchronous read from the inner stream completes.
        /// </summary>
        /// <param name="result">The IAsyncResult status that holds a reference to the current state object.</param>
        protected void OnReadCompleted(IAsyncResult result)
        {
            // Stamped before EndRead, so a failed or empty read still counts as activity.
            this.LastReadCompletedTime = DateTime.Now;

            try
            {
                this.BytesReceived = this.InnerStream.EndRead(result);
                if (this.BytesReceived != 0) // 在 .Net Framework 2.0中StreamReding.EndRead(result) 可能会返回 0, 此时的意义就是 StreamReding.Dispose() 
                {
                    this.ParseIncomingData();
                }
                else
                {
                    // Zero bytes is turned into an IOException so the catch below closes the
                    // stream.
                    throw new IOException("The end of the stream.");
                }

                // Restarts only after an asynchronous completion and while the stream is still
                // usable. After a synchronous completion, the loop in BeginReceive issues the next
                // read.
                if (this.InnerStream != null && this.StreamState != XmppWorkerStreamState.Closed)
                {
                    if (result.CompletedSynchronously == false)
                    {
                        this.BeginReceive();
                    }
                }
            }
            catch (IOException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex, "XmppWorkerStream");

                this.Close();
            }
            catch (ObjectDisposedException ex) // after operate EndRead()
            {
                System.Diagnostics.Trace.WriteLine(ex, "XmppWorkerStream");

                this.Close();
            }
            catch (Exception ex)
            {
                // Other failures, including parser errors and XmppStreamErrorException from an
                // unknown encoding, are reported through Error without closing. After an
                // asynchronous read, no further read is started here.
                System.Diagnostics.Trace.WriteLine(ex, "XmppWorkerStream");

                this.RaiseError(ex);
            }
        }

        protected void ParseIncomingData()
        {
            // The decoder keeps a multi-byte character split across two reads until it is whole.
            if (_decoder == null)
            {
                _decoder = this.Encoding.GetDecoder();
            }
            // The array is sized by GetCharCount, so GetChars fills it exactly. Bytes of an
            // incomplete trailing character produce no chars yet.
            char[] chars = new char[_decoder.GetCharCount(this.InBuffer, 0, this.BytesReceived)];
            int charCount = _decoder.GetChars(this.InBuffer, 0, this.BytesReceived, chars, 0);
            String incomingString = new String(chars, 0, charCount);
            System.Diagnostics.Trace.WriteLine(incomingString, "In");

            String trimString = incomingString.Trim();
            if (this.Parser.IsInitialState && trimString == String.Empty) // 在流初始化状态，收到心跳数据，则不放到缓冲区
            {
                return;
            }

            // The untrimmed text is pushed, so whitespace between elements reaches the parser once
            // the stream has started.
            this.Parser.Push(incomingString);

            // Drains every complete item the parser can produce from its buffered text; a partial
            // element waits for the next chunk.
            while (this.Parser != null && this.Parser.Read())
            {
                switch (this.Parser.ElementType)
                {
                    case XmlElementType.XmlDeclaration:
                        // Extracts name='value' or name="value" pairs from the declaration. For
                        // <?xml version='1.0' encoding='UTF-8'?> that gives version and encoding,
                        // and only encoding is acted on.
                        MatchCollection match = Regex.Matches(this.Parser.XmlValue, @"(?<parameter>(?<key>\w+)=((""|')(?<value>[^""']*)(""|')))");
                        if (match.Count > 0)
                        {
                            foreach (Match m in match)
                            {
                                string key = m.Groups["key"].Value;
                                string value = m.Groups["value"].Value;

                                switch (key)
                                {
                                    case "encoding":
                                        try
                                        {
                                            // The new encoding applies from the next read, and
                                            // text already decoded in this chunk keeps the old
                                            // one. An unknown name becomes an UnsupportedEncoding
                                            // stream error.
                                            this.Encoding = Encoding.GetEncoding(value);
                                        }
                                        catch (Exception ex)
                                        {
                                            throw new XmppStreamErrorException(XmppStreamErrorCondition.UnsupportedEncoding, ex.Message);
                                        }
                                        break;
                                }
                            }
                        }
                        break;
                    case XmlElementType.Root:
                        // The state changes before OpenStream is raised, so handlers see Open.
                        this.StreamState = XmppWorkerStreamState.Open;
                        this.RaiseOpenStream(this.Parser.XmlValue);
                        break;
                    case XmlElementType.Stanza:
                        this.RaiseNewElement(this.Parser.XmlValue);
                        break;
                    case XmlElementType.EndRoot:
                        // The closing root only raises CloseStream, and the state stays as it was
                        // until Close is called.
                        this.RaiseCloseStream(this.Parser.XmlValue);
                        break;
                    default:
                        // Any other item type throws. From a read, this reaches the Error report
                        // in OnReadCompleted; from Bind, it reaches the caller of Bind.
                        throw new Exception(string.Format("Unsupported XmlElementType: {0}.", this.Parser.ElementType));
                }
            }
        }

        public IAsyncResult BeginSend(string xmlChunk, AsyncCallback callback, object state)
        {
            System.Diagnostics.Trace.WriteLine(xmlChunk, "Out");

            // Encoded with the current Encoding, so an encoding taken from the peer's declaration
            // also applies to outgoing text. No byte-order mark is added.
            byte[] buffer = this.Encoding.GetBytes(xmlChunk);

            return InnerStream.BeginWrite(buffer, 0, buffer.Length, callback, state);
        }

        public void EndSend(IAsyncResult result)
        {
            // Stamped before EndWrite, so a failed write still updates the send time.
            this.LastSendCompletedTime = DateTime.Now;

            InnerStream.EndWrite(result);
        }
        public void Send(string xmlChunk)
        {
            // Blocks until the write finishes by pairing BeginSend with EndSend on the same
            // thread.
            IAsyncResult ar = this.BeginSend(xmlChunk, null, null);
            this.EndSend(ar);
        }

        public void Dispose()
        {
            try
            {
                // Closing errors are only traced, and a null InnerStream, as after Unbind, also
                // ends in the catch. StreamState is not changed here.
                this.InnerStream.Close();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex, "XmppWorkerStream");
            }
        }

        public void Close()
        {
            // Repeated calls do nothing. The first call moves the state to Closed, which raises
            // StateChanged and then disposes.
            if (this.StreamState != XmppWorkerStreamState.Closed)
            {
                this.StreamState = XmppWorkerStreamState.Closed;
            }
        }

        /// <summary>
        /// Resets the Parser for parsing a new stream.
        /// </summary>
        public void ResetParser()
        {
            // Clears the current parser in place, unlike Unbind, which replaces it.
            this.Parser.Reset();
        }

        #region methods

        /// <summary>
        /// 作为服务器端认证
        /// </summary>
        public void AuthenticateAsServer()
        {
            //创建基于tcpclient连接的Ssl流
            SslStream sslStream = new SslStream(InnerStream);
            //开始验证服务器端，使用给定的服务器证书、不要求客户端证书、指定安全协议和检查证书吊销列表
            sslStream.AuthenticateAsServer(ServerCertificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, true);
            //指定当前正在使用的TLS会话，用于验证服务器
            _isTlsSession = true;
            //重置ssl流为当前工作流
            InnerStream = sslStream;
        }

        /// <summary>
        /// 使用指定的可辨别名称作为远程端主机，作为客户端验证
        /// </summary>
        /// <param name="host">远程主机名称</param>
        public void AuthenticateAsClient(string host)
        {
            // The host is the name SslStream checks the server certificate against. Once
            // authentication succeeds, all later reads and writes go through TLS on the replaced
            // InnerStream.
            if (host == null) throw new ArgumentNullException("host");

            //创建基于tcpclient连接的Ssl流
            SslStream sslStream = new SslStream(InnerStream, false, new RemoteCertificateValidationCallback(sslStream_RemoteCertificateValidatinoCall), null);
            //作为客户端开始验证远程主机
            sslStream.AuthenticateAsClient(host);
            //指定当前正在使用的TLS会话，用于验证服务器
            _isTlsSession = true;
            //重置ssl流为当前工作流
            InnerStream = sslStream;
        }

        /// <summary>
        /// 用于ssl验证的回调函数
        /// </summary>
        /// <param name="sender"><see cref="SslStream"/> 验证流的发送人</param>
        /// <param name="remoteCertificate">要验证的证书</param>
        /// <param name="chain">ssl验证链</param>
        /// <param name="sslPolicyErrors">要验证的ssl策略</param>
        /// <returns>返回布尔值，是否验证成功</returns>
        private bool sslStream_RemoteCertificateValidatinoCall(Object sender, X509Certificate remoteCertificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Only a certificate with no policy errors is accepted. Any error is traced, and
            // rejecting the certificate makes AuthenticateAsClient throw AuthenticationException.
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            System.Diagnostics.Trace.WriteLine(string.Format("Certificate error: {0}", sslPolicyErrors));
            // Do not allow this client to communicate with unauthenticated servers.
            return false;
        }

        /// <summary>
        /// 显示ssl流的基本信息
        /// </summary>
        /// <param name="stream">流信息</param>
        static void DisplayStreamProperties(SslStream stream)
        {
            //获取或设置表示加密密钥长度,密码强度，HashAlgorithm实现的类的密钥的长度，等等。
            System.Diagnostics.Trace.WriteLine(string.Format("Cipher: {0} strength {1}", stream.CipherAlgorithm, stream.CipherStrength));
            //获取应用程序用于生成验证信息的哈希算法，验证哈希算法实现的类的密钥的长度
            System.Diagnostics.Trace.WriteLine(string.Format("Hash: {0} strength {1}", stream.HashAlgorithm, stream.HashStrength));
            //读取在安全会话中用于交换加密密钥的密钥交换算法，并密钥交换算法的密钥强度
            System.Diagnostics.Trace.WriteLine(string.Format("Key exchange: {0} strength {1}", stream.KeyExchangeAlgorithm, stream.KeyExchangeStrength));
            //获取用于认证连接的安全签名协议
            System.Diagnostics.Trace.WriteLine(string.Format("Protocol: {0}", stream.SslProtocol));
        }

        /// <summary>
        /// 表述当前ssl流的验证状态
        /// </summary>
        /// <param name="stream">当前的ssl流对象</param>
        static void DisplaySecurityLevel(SslStream stream)
        {
            //获取一个值，该值指示通过此 SslStream 对象验证参与方的标识。
            System.Diagnostics.Trace.WriteLine(string.Format("Is authenticated: {0} as server? {1}", stream.IsAuthenticated, stream.IsServer));
            //获取一个值，该值指示此 SslStream 流是否已使用证书对其自身签名。
            System.Diagnostics.Trace.WriteLine(string.Format("IsSigned: {0}", stream.IsSigned));
            //获取一个值，该值指示此 SslStream 流是使用加密进行传输还是以明文格式进行传输。
            System.Diagnostics.Trace.WriteLine(string.Format("Is Encrypted: {0}", stream.IsEncrypted));
        }

        /// <summary>
        /// 获取验证阶段的一些重要信息
        /// </summary>
        /// <param name="stream">ssl流对象</param>
        static void DisplayStreamInformation(SslStream stream)
        {
            //获取一个值，该值指示此 System.Net.Security.SslStream 流是否可读。
            System.Diagnostics.Trace.WriteLine(string.Format("Can read: {0}, write {1}", stream.CanRead, stream.CanWrite));
            //获取一个值，该值指示可在流上超时
            System.Diagnostics.Trace.WriteLine(string.Format("Can timeout: {0}", stream.CanTimeout));
        }

        /// <summary>
        /// 显示ssl验证中的证书的验证链表
        /// </summary>
        /// <param name="stream"></param>
        static void DisplayCertificationInformation(SslStream stream)
        {
            //  boolean value that indicates whether the certificate revocation 
            //  list is checked during authentication.

            //获取一个值，该值指示客户端是否已请求作废状态。
            System.Diagnostics.Trace.WriteLine(string.Format("Certificate revocation list checked: {0}", stream.CheckCertRevocationStatus));

            //获取用于验证本地计算机的 X509Certificate。
            X509Certificate localCertificate = stream.LocalCertificate;
            // Subject and validity dates are written only when a certificate exists; otherwise a
            // fixed message is traced.
            if (stream.LocalCertificate != null)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Local cert was issued to {0} and is valid from {1} until {2}.",
                    localCertificate.Subject,
                    localCertificate.GetEffectiveDateString(),
                    localCertificate.GetExpirationDateString()));
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Local certificate is null."));
            }
            // Display the properties of the remote certificate.

            //获取用于验证远程计算机的 X509Certificate。
            X509Certificate remoteCertificate = stream.RemoteCertificate;
            // The peer's certificate is handled the same way.
            if (stream.RemoteCertificate != null)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Remote cert was issued to {0} and is valid from {1} until {2}.",
                    remoteCertificate.Subject,
                    remoteCertificate.GetEffectiveDateString(),
                    remoteCertificate.GetExpirationDateString()));
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Remote certificate is null."));
            }
        }

        #endregion
    }
}
