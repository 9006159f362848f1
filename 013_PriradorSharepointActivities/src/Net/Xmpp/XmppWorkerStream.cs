/*
 * Turns a byte stream into a sequence of XMPP stream events and sends text back over it. Reads run
 * asynchronously into one shared buffer, are decoded with a stateful decoder, and are pushed into
 * the light XML parser; each parsed item raises OpenStream, NewElement or CloseStream. Callers may
 * upgrade the inner stream to TLS and hand over earlier bytes through the PreReceived properties,
 * then call Bind to start receiving. SuspendReceive and ResumeReceive pause and restart the read
 * loop under the instance lock, and entering the Closed state closes the inner stream.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;

namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
	public class XmppWorkerStream : IDisposable
	{
		#region Events

		public event OpenStreamEventHandler OpenStream;

		public event NewElementEventHandler NewElement;

		public event CloseStreamEventHandler CloseStream;

		public event EventHandler StateChanged;

		public event XmppWorkerStreamErrorEventHandler Error;

		#endregion Events

		#region Fields

		Stream innerStream;

		/// <summary>
		/// Changes go through the StreamState setter, which raises StateChanged and closes the
		/// inner stream on Closed. Unbind alone writes the field directly and so skips both.
		/// </summary>
		XmppWorkerStreamState streamState = XmppWorkerStreamState.Init;

		/// <summary>
		/// The default is 10240 bytes. This is the size of InBuffer and also the count asked of
		/// every BeginRead.
		/// </summary>
		int bufferSize = 1024 * 10;

		Encoding encoding = Encoding.UTF8;

		// Keeps incomplete multi-byte sequences between chunks.
		Decoder _decoder;
		/// <summary>
		/// Records which Encoding the current decoder was built for. ParseIncomingData compares the
		/// two and builds a new decoder when an XML declaration has switched Encoding.
		/// </summary>
		Encoding _decoderEncoding;

		ILightXmlParser parser = new XmlParser();

		/// <summary>
		/// Becomes false only when the read loop stops because receiving is suspended.
		/// ResumeReceive restarts reading only in that case, so two read loops never run at once
		/// through it.
		/// </summary>
		bool IsReceiverActive = true;

		bool _isSuspended;

		bool _isTlsSession;

		/// <summary>
		/// Holds bytes read from the stream before Bind, starting at PreReceivedOffset and
		/// PreReceivedBytes long. Bind feeds them to the parser ahead of any new read.
		/// </summary>
		byte[] _preReceivedBuffer;
		int _preReceivedBytes;
		int _preReceivedOffset;

		byte[] _inBuffer;

		int _bytesReceived;

		X509Certificate _serverCertificate;

		DateTime _creationTime = DateTime.Now;
		/// <summary>
		/// DateTime.MinValue means no read or send has completed yet. LastActivityTime then falls
		/// back to CreationTime.
		/// </summary>
		DateTime _lastReadCompletedTime = DateTime.MinValue;
		DateTime _lastSendCompletedTime = DateTime.MinValue;

		#endregion Fields

		#region Constructor

		public XmppWorkerStream(Stream innerStream)
			: this(innerStream, 1024 * 10)
		{ }

		public XmppWorkerStream(Stream innerStream, int bufferSize)
		{
			this.InnerStream = innerStream;
			this.bufferSize = bufferSize;
			// The buffer is allocated once and reused for every read. Data in it is valid only for
			// BytesReceived bytes until the next read or Bind copy overwrites it.
			_inBuffer = new byte[this.bufferSize];
		}

		#endregion Constructor

		#region Properties

		public object SyncRoot
		{
			// Locks taken on SyncRoot lock this instance itself.
			get { return this; }
		}

		public Stream InnerStream
		{
			get
			{
				return innerStream;
			}
			protected set
			{
				innerStream = value;
			}
		}

		public X509Certificate ServerCertificate
		{
			get { return _serverCertificate; }
			set { _serverCertificate = value; }
		}

		protected int BufferSize
		{
			get { return bufferSize; }
		}

		public bool IsTlsSession { get { return _isTlsSession; } }

		public DateTime CreationTime { get { return _creationTime; } }

		public DateTime LastReadCompletedTime
		{
			get { return _lastReadCompletedTime; }
			private set { _lastReadCompletedTime = value; }
		}

		public DateTime LastSendCompletedTime
		{
			get { return _lastSendCompletedTime; }
			private set { _lastSendCompletedTime = value; }
		}


		public DateTime LastActivityTime
		{
			get
			{
				// Takes the later of the last read and the last send, but never goes earlier than
				// CreationTime. For example, a stream created at 9:59 with a read at 10:00 and no
				// send returns 10:00. When the read and send times are equal, the send time is
				// used.
				if (LastReadCompletedTime > LastSendCompletedTime)
				{
					if (LastReadCompletedTime > CreationTime)
						return LastReadCompletedTime;
				}
				else
				{
					if (LastSendCompletedTime > CreationTime)
						return LastSendCompletedTime;
				}
				return CreationTime;
			}
		}


		

		public XmppWorkerStreamState StreamState
		{
			get { return streamState; }
			private set
			{
				// Setting the same state again does nothing. StateChanged is raised before
				// Dispose, so handlers see Closed while the inner stream is still open.
				if (streamState != value)
				{
					streamState = value;
					RaiseStateChanged();

					switch (StreamState)
					{
						case XmppWorkerStreamState.Closed:
							Dispose();
							break;
					}
				}
			}
		}

		public Encoding Encoding
		{
			get { return encoding; }
			protected set { encoding = value; }
		}

		protected ILightXmlParser Parser
		{
			get { return parser; }
		}

		public byte[] PreReceivedBuffer
		{
			get { return _preReceivedBuffer; }
			set { _preReceivedBuffer = value; }
		}
		public int PreReceivedBytes
		{
			get { return _preReceivedBytes; }
			set { _preReceivedBytes = value; }
		}
		public int PreReceivedOffset
		{
			get { return _preReceivedOffset; }
			set { _preReceivedOffset = value; }
		}

		public byte[] InBuffer
		{
			get
			{
				return _inBuffer;
			}
		}
		/// <summary>
		/// Tells ParseIncomingData how many leading bytes of InBuffer hold new data.
		/// </summary>
		public int BytesReceived
		{
			get { return _bytesReceived; }
			protected set { _bytesReceived = value; }
		}

		#endregion Properties

		#region Event raising
		/// <summary>
		/// Each Raise method calls a protected virtual On method, so a subclass can intercept an
		/// event before, or instead of, the public handlers.
		/// </summary>
		protected void RaiseStateChanged()
		{
			OnStateChanged();
		}

		protected virtual void OnStateChanged()
		{
			if (StateChanged != null)
				StateChanged(this, EventArgs.Empty);
		}

		void RaiseOpenStream(string xmlChunk)
		{
			OnOpenStream(xmlChunk);
		}

		protected virtual void OnOpenStream(string xmlChunk)
		{
			if (OpenStream != null)
				OpenStream(this, new XmppWorkerStreamEventArgs(xmlChunk));
		}

		void RaiseNewElement(string xmlChunk)
		{
			OnNewElement(xmlChunk);
		}

		protected virtual void OnNewElement(string xmlChunk)
		{
			if (NewElement != null)
				NewElement(this, new XmppWorkerStreamEventArgs(xmlChunk));
		}

		void RaiseCloseStream(string xmlChunk)
		{
			OnCloseStream(xmlChunk);
		}

		protected virtual void OnCloseStream(string xmlChunk)
		{
			if (CloseStream != null)
				CloseStream(this, new XmppWorkerStreamEventArgs(xmlChunk));
		}

		void RaiseError(Exception ex)
		{
			Trace.WriteLine("XmppWorkerStream:RaiseError ex = " + ex);
			OnError(ex);
		}

		protected virtual void OnError(Exception ex)
		{
			if (Error != null)
				Error(this, new XmppWorkerStreamErrorEventArgs(ex));
		}

		#endregion Event raising

		#region Bind and Unbind
		/// <summary>
		/// The state becomes Bind first. Any buffered bytes are then replayed through InBuffer in
		/// chunks of at most InBuffer.Length; 25000 bytes with a 10240-byte buffer parse as 10240,
		/// 10240 and 4520. This must finish before BeginReceive, because a new read reuses InBuffer
		/// and its data must follow the replayed data.
		/// </summary>
		public void Bind()
		{
			StreamState = XmppWorkerStreamState.Bind;

			// If there was data lying in the buffer from authentication then we
			// pass it into the parser
			if (PreReceivedBuffer != null)
			{
				int p = PreReceivedOffset;
				int bytes = PreReceivedBytes;

				while (bytes > 0)
				{
					int toread = Math.Min(bytes, InBuffer.Length);
					Buffer.BlockCopy(PreReceivedBuffer, p, InBuffer, 0, toread);
					BytesReceived = toread;

					ParseIncomingData();

					p += toread;
					bytes -= toread;
				}
			}

			BeginReceive();
			OnBind();
		}

		protected virtual void OnBind()
		{
		}

		/// <summary>
		/// Puts fields back to their defaults without raising StateChanged and without closing the
		/// inner stream. It only drops the reference and starts a fresh parser and buffer.
		/// PreReceivedBuffer and the event subscriptions are left as they are.
		/// </summary>
		public void Unbind()
		{
			innerStream = null;
			streamState = XmppWorkerStreamState.Init;
			_isTlsSession = false;
			bufferSize = 1024 * 10;
			encoding = Encoding.UTF8;
			_decoder = null;
			_inBuffer = new byte[bufferSize];
			_bytesReceived = 0;
			parser = new XmlParser();
			IsReceiverActive = true;
			_isSuspended = false;
			_serverCertificate = null;
			_creationTime = DateTime.Now;
			_lastReadCompletedTime = DateTime.MinValue;
			_lastSendCompletedTime = DateTime.MinValue;
		}
		#endregion Bind and Unbind

		/// <summary>
		/// Only sets the flag; a read already in progress still completes and is parsed. The loop
		/// stops at the next BeginReceive.
		/// </summary>
		public void SuspendReceive()
		{
			lock (SyncRoot)
			{
				_isSuspended = true;
			}
		}

		public bool IsSuspended { get { return _isSuspended; } }

		public void ResumeReceive()
		{
			lock (SyncRoot)
			{
				// When the loop is still running because no BeginReceive has seen the flag yet,
				// clearing the flag is enough. In that case no second read is started.
				if (_isSuspended)
				{
					_isSuspended = false;

					if (!IsReceiverActive)
					{
						IsReceiverActive = true;
						BeginReceive();
					}
					else
					{
						System.Diagnostics.Trace.WriteLine("XmppWorkerStream:ResumeReceive ReceiverIsActive !!!");
					}
				}
			}
		}

		#region Send Receive
		/// <summary>
		/// Issues reads until one completes asynchronously. The callback of an async read calls
		/// BeginReceive itself, while a synchronous completion has already run OnReadCompleted
		/// inline, which skips that call, so this loop issues the next read instead and the stack
		/// does not grow. A failure starting a read closes the stream.
		/// </summary>
		protected void BeginReceive()
		{
			lock (SyncRoot)
			{
				if (_isSuspended)
				{
					IsReceiverActive = false;
					return;
				}
			}

			while (true)
			{
				try
				{
					IAsyncResult result = innerStream.BeginRead(InBuffer, 0, BufferSize, OnReadCompleted, this);

					if (result.CompletedSynchronously)
					{
						lock (SyncRoot)
						{
							if (_isSuspended)
							{
								IsReceiverActive = false;
								break;
							}
						}
						continue;
					}
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine(ex);
					Close();
				}

				break;
			}
		}


		protected void OnReadCompleted(IAsyncResult result)
		{
			// This is set on entry, so even a read that fails or returns zero bytes counts as
			// activity.
			LastReadCompletedTime = DateTime.Now;

			try
			{
				BytesReceived = innerStream.EndRead(result);

				// The stream has ended
				if (BytesReceived == 0)
				{
					// A zero-byte read means the other side ended the stream. Throwing here routes
					// it into the IOException handler below, which closes the stream.
					throw new IOException("The end of the stream.");
				}

				ParseIncomingData();

				// Event handlers run inside ParseIncomingData and may have closed or unbound the
				// stream. In that case no further read is issued.
				if (InnerStream == null || StreamState == XmppWorkerStreamState.Closed)
				{
					// Something happened in the event handling to have caused our close their work is done.
					return;
				}

				// Synchronous completions are continued by the loop in BeginReceive, so calling it
				// here would start a second, nested read chain.
				if (!result.CompletedSynchronously)
				{
					BeginReceive();
				}
			}
			catch (IOException ex)
			{
				Trace.WriteLine(ex, "XmppWorkerStream");

				// When the connection on the network goes down the inner stream just
				// ends instead of getting aborted so this path is how we detect the end
				// of the connection for those scenarios.
				Close();
			}
			catch (ObjectDisposedException ex)
			{
				Trace.WriteLine(ex, "XmppWorkerStream");

				// An objectdisposed gets raised as an I/O exception on the Ssl stream readcompleted.
				Close();
			}
			catch (Exception ex)
			{
				// Other failures, such as parser or handler exceptions, raise Error without
				// closing the stream. No further read is issued from this path.
				Trace.WriteLine(ex, "XmppWorkerStream");
				RaiseError(ex);
			}
		}

		protected void ParseIncomingData()
		{
			// The decoder is stateful. A multi-byte character split across two reads leaves its
			// first bytes inside the decoder, uncounted by GetCharCount, until the next chunk
			// completes it; so one decoder must be kept across chunks and rebuilt only when
			// Encoding changes.
			if (_decoder == null || _decoderEncoding != Encoding)
			{
				_decoder = Encoding.GetDecoder();
				_decoderEncoding = Encoding;
			}
			char[] chars = new char[_decoder.GetCharCount(InBuffer, 0, BytesReceived)];
			int charCount = _decoder.GetChars(InBuffer, 0, BytesReceived, chars, 0);
			string xmlChunk = new string(chars, 0, charCount);

			Trace.WriteLine(xmlChunk, "In");

			// Fix for an issue where.Net presents us with some empty string data packets.
			// Previously the first time we parsed into the parser it would see state 0 with no data and just spin in a loop.
			string tmp = xmlChunk.Trim();
			if (parser.IsInitialState && tmp == string.Empty)
			{
				// No data to push into the parser.
				return;
			}

			parser.Push(xmlChunk);
			// The parser returns one complete item per Read. Text ending partway through an item
			// stays inside the parser until a later Push completes it.
			while (parser != null && parser.Read())
			{
				switch (parser.ElementType)
				{
					case XmlElementType.XmlDeclaration:
						// Get the encoding
						MatchCollection mats = Regex.Matches(parser.XmlValue, @"(?<parameter>(?<key>\w+)=((""|')(?<value>[^""']*)(""|')))");
						if (mats.Count > 0)
						{
							foreach (Match match in mats)
							{
								var key = match.Groups["key"].Value;
								var value = match.Groups["value"].Value;

								switch (key)
								{
									case "encoding":
										try
										{
											Encoding = Encoding.GetEncoding(value);
										}
										catch (Exception e)
										{
											// The exception leaves ParseIncomingData and reaches
											// whichever method pushed the data, such as
											// OnReadCompleted or Bind.
											throw new XmppStreamErrorException(XmppStreamErrorCondition.UnsupportedEncoding, e.Message);
										}
										break;
								}
							}
						}
						break;

					case XmlElementType.Root:
						// The state is set to Open before OpenStream is raised, so handlers
						// already see Open.
						StreamState = XmppWorkerStreamState.Open;
						RaiseOpenStream(parser.XmlValue);
						break;


					case XmlElementType.Stanza:
						RaiseNewElement(parser.XmlValue);
						break;

					case XmlElementType.EndRoot:
						RaiseCloseStream(parser.XmlValue);
						break;

					default:
						// Any element type not handled above stops parsing of this chunk by
						// throwing.
						throw new Exception(string.Format("Unsupported XmlElementType: {0}.", parser.ElementType));
				}
			}
		}

		public IAsyncResult BeginSend(string xmlChunk, AsyncCallback callback, object state)
		{
			Trace.WriteLine(xmlChunk, "Out");

			// Sending uses the current Encoding, which may have been changed by an incoming XML
			// declaration.
			byte[] buffer = Encoding.GetBytes(xmlChunk);
			return innerStream.BeginWrite(buffer, 0, buffer.Length, callback, state);
		}

		public void EndSend(IAsyncResult result)
		{
			// The time is recorded before EndWrite, so it is set even when the write then throws.
			LastSendCompletedTime = DateTime.Now;
			innerStream.EndWrite(result);
		}

		public void Send(string xmlChunk)
		{
			// Blocks until the write completes, and rethrows any write failure from EndWrite.
			IAsyncResult result = BeginSend(xmlChunk, null, null);
			EndSend(result);
		}
		#endregion Send Receive

		#region IDisposable
		public void Dispose()
		{
			// Exceptions from closing are only traced. Dispose does not change StreamState, and it
			// is also invoked by the StreamState setter when the state becomes Closed.
			try
			{
				// This is safe to call for SslStreams.
				innerStream.Close();
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex, "XmppWorkerStream");
			}
		}
		#endregion IDisposable

		public void Close()
		{
			// Close can be called any number of times; only the first change to Closed raises
			// StateChanged and closes the inner stream.
			if (StreamState != XmppWorkerStreamState.Closed)
				StreamState = XmppWorkerStreamState.Closed;
		}

		// We need to reset the parser for stream restart.
		public void ResetParser()
		{
			// Clears the existing parser in place, which the stream restart needs; Unbind, by
			// contrast, replaces the parser.
			Parser.Reset();
		}

		#region TLS
		public void AuthenticateAsServer()
		{
			SslStream stream = new SslStream(InnerStream);
			// Requests no client certificate, allows TLS 1.0 through 1.2, and checks revocation.
			// Once InnerStream is replaced, all later reads and sends go through the TLS stream.
			stream.AuthenticateAsServer(ServerCertificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, true);
			_isTlsSession = true;
			InnerStream = stream;
		}

		public void AuthenticateAsClient(string host)
		{
			if (host == null)
				throw new ArgumentNullException("host");

			// SslStream checks the server certificate against host. The callback below then
			// rejects the session on any reported policy error, and AuthenticateAsClient throws in
			// that case.
			SslStream stream = new SslStream(InnerStream, false, RemoteCertificateValidationCallback, null);
			stream.AuthenticateAsClient(host);
			_isTlsSession = true;
			InnerStream = stream;
		}

		bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			if (sslPolicyErrors == SslPolicyErrors.None)
				return true;

			Trace.WriteLine(string.Format("Certificate error: {0}", sslPolicyErrors));

			// Do not allow this client to communicate with unauthenticated servers.
			return false;
		}

		/// <summary>
		/// These static helpers write the negotiated algorithms, the security flags, the stream
		/// capabilities and the certificate details of an SslStream to Trace.
		/// </summary>
		static void DisplaySecurityLevel(SslStream stream)
		{
			Trace.WriteLine(string.Format("Cipher: {0} strength {1}", stream.CipherAlgorithm, stream.CipherStrength));
			Trace.WriteLine(string.Format("Hash: {0} strength {1}", stream.HashAlgorithm, stream.HashStrength));
			Trace.WriteLine(string.Format("Key exchange: {0} strength {1}", stream.KeyExchangeAlgorithm, stream.KeyExchangeStrength));
			Trace.WriteLine(string.Format("Protocol: {0}", stream.SslProtocol));
		}

		static void DisplaySecurityServices(SslStream stream)
		{
			Trace.WriteLine(string.Format("Is authenticated: {0} as server? {1}", stream.IsAuthenticated, stream.IsServer));
			Trace.WriteLine(string.Format("IsSigned: {0}", stream.IsSigned));
			Trace.WriteLine(string.Format("Is Encrypted: {0}", stream.IsEncrypted));
		}

		static void DisplayStreamProperties(SslStream stream)
		{
			Trace.WriteLine(string.Format("Can read: {0}, write {1}", stream.CanRead, stream.CanWrite));
			Trace.WriteLine(string.Format("Can timeout: {0}", stream.CanTimeout));
		}

		static void DisplayCertificateInformation(SslStream stream)
		{
			Trace.WriteLine(string.Format("Certificate revocation list checked: {0}", stream.CheckCertRevocationStatus));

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

			// Display the properties of the client's certificate.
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
		#endregion TLS
	}

	/// <summary>
	/// Carries the exception behind an Error event. The parameterless constructor leaves Error
	/// null.
	/// </summary>
	public class XmppWorkerStreamErrorEventArgs : EventArgs
	{
		Exception _ex;

		public XmppWorkerStreamErrorEventArgs()
		{ }

		public XmppWorkerStreamErrorEventArgs(Exception ex)
		{
			_ex = ex;
		}

		public Exception Error
		{
			get { return _ex; }
		}
	}

}
