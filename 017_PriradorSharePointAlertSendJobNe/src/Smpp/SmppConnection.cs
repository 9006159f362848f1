/*
 * Runs one SMPP session over a TCP socket. Requests are queued, written one at a time, and matched
 * to their responses by sequence number, while a receive loop reads length-prefixed PDUs and
 * dispatches them. Callers queue work through BeginExecuteCommand or the bind and unbind wrappers,
 * which put it in incomingQueue. PushNotProcessedCommand starts a send whenever none is in flight,
 * and OnSendCommandCompleted moves requests that expect a reply into waitingResponseHashtable. A
 * one-second timer enforces the session-init, enquire-link, inactivity and response limits for the
 * current state. Both collections are guarded by lock(this), and every fatal error runs
 * SetConnectionState(Closed) followed by CloseAllNotProcessedCommand, which fails everything still
 * pending.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Prirador.SharePoint.AlertSendJob.Net.Smpp.Diagnostics;


namespace Prirador.SharePoint.AlertSendJob.Net.Smpp {
	/// <summary>
	/// Works either as the connecting side (Connect) or around an already accepted socket (Attach).
	/// In both cases the read loop starts only once the socket is connected.
	/// </summary>
	public class SmppConnection : IDisposable {
		/// <summary>
		/// Every Trace.WriteLine in this class is gated by this switch, and the verbose level adds
		/// hex dumps of each PDU sent and received.
		/// </summary>
		protected TraceSwitch innerSwitch = new TraceSwitch( "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection", "SmppConnection Trace Switch" );

		/// <summary>
		/// Created up front as an IPv4 TCP socket; the Socket constructor replaces it when wrapping
		/// an existing connection.
		/// </summary>
		protected Socket _socket = new Socket( AddressFamily.InterNetwork, 
			SocketType.Stream, ProtocolType.Tcp );

		/// <summary>
		/// Backing value for ConnectionState. It changes only through SetConnectionState, so the
		/// ConnectionInfo stamps, socket closing and the state event stay in step.
		/// </summary>
		private SmppConnectionState connectionState;

		/// <summary>
		/// In Async mode up to MaximumNumberOfOutstanding requests may await replies. In Sync mode
		/// only one request may be queued or in flight at all (see RegisterNewCommand).
		/// </summary>
		private SmppConnectionMode mode = SmppConnectionMode.Async;

		/// <summary>
		/// Caps the number of waitingResponseHashtable entries in Async mode; once reached, new
		/// requests stay in incomingQueue until a response or a timeout frees a slot.
		/// </summary>
		private int maximumNumberOfOutstanding = 10;

		/// <summary>
		/// Holds requests that are registered but not yet fully written to the socket. The head
		/// stays here while its send is in progress and is dequeued only in OnSendCommandCompleted.
		/// </summary>
		private Queue incomingQueue = new Queue();

		/// <summary>
		/// Holds requests already sent that expect a response, keyed by sequence number so that
		/// incoming responses and GenericNacks can find their SmppAsyncResult.
		/// </summary>
		private Hashtable waitingResponseHashtable = new Hashtable();

		/// <summary>
		/// Holds the 4-byte big-endian command_length field. Together with the bytes-read count, it
		/// lets a header that arrives split over several receives be reassembled.
		/// </summary>
		private byte[] incomingCommandLengthBuffer = new byte[4];
		private int incomingCommandLengthBytesRead;

		/// <summary>
		/// Receives the whole PDU, header included, so it can be parsed from offset 0. It grows in
		/// ReadIncomingCommandBody when a PDU is larger than its current size.
		/// </summary>
		private byte[] incomingCommandBuffer = new byte[1024];

		/// <summary>
		/// Reused for every outgoing PDU by rewinding Position. Its underlying array is handed to
		/// BeginSend, so only one send may use it at a time.
		/// </summary>
		private MemoryStream outgoingCommandBuffer = new MemoryStream( 1024 );

		private uint incomingCommandLength;
		/// <summary>
		/// Counts the PDU bytes already in incomingCommandBuffer, including the 4 header bytes; the
		/// PDU is complete when this reaches incomingCommandLength.
		/// </summary>
		private uint totalIncomingCommandBodyLength;

		/// <summary>
		/// Number of bytes expected for the send in progress; OnSendCommandCompleted treats a
		/// shorter send as an error.
		/// </summary>
		private uint outgoingCommandLength;

		/// <summary>
		/// Non-null while a send is in flight. PushNotProcessedCommand starts a new send only when
		/// this is null, which serialises use of outgoingCommandBuffer.
		/// </summary>
		private IAsyncResult sendingAsyncResult;

		private IAsyncResult receivingAsyncResult;

		/// <summary>
		/// Holds the timestamps that the timer checks compare against: opened, last command sent
		/// and last command received.
		/// </summary>
		private SmppConnectionInfo connectionInfo = new SmppConnectionInfo();

		/// <summary>
		/// All timeout fields are in seconds and are compared against TotalSeconds; zero or a
		/// negative value disables the check.
		/// </summary>
		private int sessionInitTimeout;

		private int enquireLinkTimeout;

		private int inactivityTimeout;

		private int responseTimeout;

		private int connectionSendDataTimeout;

		private int connectionReceiveDataTimeout;

		/// <summary>
		/// When true, an incoming EnquireLink is answered here. When false, it is raised through
		/// OnNewSmppCommand like any other PDU.
		/// </summary>
		private bool autoEnquireLinkResponse = true;

		/// <summary>
		/// When true, a matched response with a non-ROK status completes its request with
		/// SmppErrorCommandStatusException, and so does any matched GenericNack.
		/// </summary>
		private bool throwExceptionOnErrorResponse = true;

		/// <summary>
		/// Holding the reference keeps the constructor's timer alive. Its callback runs on
		/// thread-pool threads, concurrently with the socket callbacks.
		/// </summary>
		private Timer timer;

		private SmppStateEventHandler onConnectionStateChanged;

		private SmppCommandEventHandler onNewSmppCommand;

		private SmppCommandEventHandler onGenericNackCommand;

		private SmppCommandEventHandler onOutbindCommand;

		private SmppCommandEventHandler onAlertNotificationCommand;

		/// <summary>
		/// Handlers of these events run on whichever thread completes the socket operation or timer
		/// tick. Any exception a handler throws is caught and traced, so it never stops the receive
		/// loop.
		/// </summary>
		public event SmppStateEventHandler OnConnectionStateChanged {
			add { this.onConnectionStateChanged += value; }
			remove { this.onConnectionStateChanged -= value; }
		}

		public event SmppCommandEventHandler OnNewSmppCommand {
			add { this.onNewSmppCommand += value; }
			remove { this.onNewSmppCommand -= value; }
		}

		public event SmppCommandEventHandler OnGenericNackCommand {
			add { this.onGenericNackCommand += value; }
			remove { this.onGenericNackCommand -= value; }
		}

		public event SmppCommandEventHandler OnOutbindCommand {
			add { this.onOutbindCommand += value; }
			remove { this.onOutbindCommand -= value; }
		}

		public event SmppCommandEventHandler OnAlertNotification {
			add { this.onAlertNotificationCommand += value; }
			remove { this.onAlertNotificationCommand -= value; }
		}

		/// <summary>
		/// The timer fires at once and then every 1000 ms, so timeouts are checked to about one
		/// second. OnTimerCallback does nothing while the state is NotSpecified or Closed.
		/// </summary>
		public SmppConnection() {
			// Init the timer object
			this.timer = new Timer(
				new  TimerCallback( OnTimerCallback ),
				this,
				0,
				1000 );
		}

		/// <summary>
		/// A socket that is already connected goes straight to Open and starts reading. An
		/// unconnected one leaves the state untouched until Connect is called on it.
		/// </summary>
		protected SmppConnection( Socket socket ) : this() {
			if( socket == null ) {
				throw new ArgumentNullException( "socket" );
			}

			this._socket = socket;

			if( this._socket.Connected ) {
				this.AssignSocketWithSmppProtocol();
			}
		}

		public static SmppConnection Attach( Socket socket ) {
			return new SmppConnection( socket );
		}

		public virtual Socket Connection {
			get { return this._socket; }
		}

		/// <summary>
		/// IsConnected and IsBound both read ConnectionState, so querying either one can itself
		/// close the session if the socket has dropped.
		/// </summary>
		public virtual bool IsConnected {
			get { 
				return ( this.ConnectionState != SmppConnectionState.NotSpecified 
							&& this.ConnectionState != SmppConnectionState.Closed );
			}
		}

		/// <summary>
		/// Bound means any state other than NotSpecified, Closed and Open. Of the states this class
		/// sets, that leaves Receiver, Transmitter and Transceiver.
		/// </summary>
		public virtual bool IsBound {
			get {
				return ( this.ConnectionState != SmppConnectionState.NotSpecified 
					&& this.ConnectionState != SmppConnectionState.Closed 
						&& this.ConnectionState != SmppConnectionState.Open );
			}
		}

		/// <summary>
		/// Besides returning the state, the getter notices a socket the peer has closed. If the
		/// socket is no longer connected but the state still says open or bound, it switches to
		/// Closed and fails every pending request.
		/// </summary>
		public virtual SmppConnectionState ConnectionState {
			get {
				if( !this._socket.Connected
					&& this.connectionState != SmppConnectionState.Closed 
					&& this.connectionState != SmppConnectionState.NotSpecified ) {
					this.SetConnectionState( SmppConnectionState.Closed );
					this.CloseAllNotProcessedCommand( 
						"The socket connection has been closed by server.", 
						new SmppException() );
				}

				return this.connectionState;
			}
		}

		public virtual SmppConnectionMode Mode {
			get { return this.mode; }
			set { this.mode = value; }
		}

		public SmppConnectionInfo ConnectionInfo {
			get { return this.connectionInfo; }
		}

		public virtual int MaximumNumberOfOutstanding {
			get { return this.maximumNumberOfOutstanding; }
			set { this.maximumNumberOfOutstanding = value; }
		}

		/// <summary>
		/// Returns a snapshot, taken under the lock, of requests that were sent and still wait for
		/// a response; the returned array does not change afterwards.
		/// </summary>
		public PduItem[] PendingCommandList {
			get {
				PduItem[] list = null;

				lock( this ) {
					list = new PduItem[ this.waitingResponseHashtable.Values.Count ];
					int index = 0;
					foreach( SmppAsyncResult result in this.waitingResponseHashtable.Values ) {
						list[ index ] = result.SmppRequestCommand;
						index++;
					}
				}

				return list;
			}
		}

		/// <summary>
		/// Returns a snapshot of queued requests not yet confirmed as sent, which includes the one
		/// whose send is currently in progress.
		/// </summary>
		public PduItem[] NotProcessedCommandList {
			get {
				PduItem[] list = null;

				lock( this ) {
					object[] array = this.incomingQueue.ToArray();

					list = new PduItem[ array.Length ];

					for( int index = 0; index < array.Length; index++ ) {
						list[ index ] = ( ( SmppAsyncResult ) array[ index ] ).SmppRequestCommand;
					}
				}

				return list;
			}
		}

		public bool AutoEnquireLinkResponse {
			get { return this.autoEnquireLinkResponse; }
			set { this.autoEnquireLinkResponse = value; }
		}

		public bool ThrowExceptionOnErrorResponse {
			get { return this.throwExceptionOnErrorResponse; }
			set { this.throwExceptionOnErrorResponse = value; }
		}

		public int SessionInitTimeout {
			get { return this.sessionInitTimeout; }
			set { this.sessionInitTimeout = value; }
		}

		public int EnquireLinkTimeout {
			get { return this.enquireLinkTimeout; }
			set { this.enquireLinkTimeout = value; }
		}

		public int InactivityTimeout {
			get { return this.inactivityTimeout; }
			set { this.inactivityTimeout = value; }
		}

		public int ResponseTimeout {
			get { return this.responseTimeout; }
			set { this.responseTimeout = value; }
		}

		public int ConnectionSendDataTimeout	{
			get { return this.connectionSendDataTimeout; }
			set { this.connectionSendDataTimeout = value; }
		}

		public int ConnectionReceiveDataTimeout {
			get { return this.connectionReceiveDataTimeout; }
			set { this.connectionReceiveDataTimeout = value; }
		}

		/// <summary>
		/// Connects the socket (blocking) and enters Open, which stamps ConnectionInfo.Opened for
		/// the session-init timer. It then posts the first header read and finally calls the
		/// OnConnect hook for subclasses.
		/// </summary>
		public void Connect( IPEndPoint serverIP ) {
			this.Connection.Connect( serverIP );

			this.AssignSocketWithSmppProtocol();
			this.OnConnect();
		}

		/// <summary>
		/// Shared session start for Connect and the socket constructor. The state is set to Open
		/// before the first read is posted, so the timer and the read loop both see Open.
		/// </summary>
		protected void AssignSocketWithSmppProtocol() {
			this.SetConnectionState( SmppConnectionState.Open );
			this.ReadIncomingCommandLength();
		}

		protected virtual void OnConnect() {
			;
		}

		/// <summary>
		/// Entering Closed also closes the socket. Each pending request is then completed with an
		/// SmppException carrying this message. A second call finds the state unchanged and nothing
		/// pending, so only the OnClose hook runs again.
		/// </summary>
		public void Close() {
			this.SetConnectionState( SmppConnectionState.Closed );
			this.CloseAllNotProcessedCommand( "The socket connection has been closed by client.", new SmppException() );
			this.OnClose();
        }

        protected virtual void OnClose() {
	        ;
        }

        /// <summary>
        /// The synchronous form calls Begin and then End at once on the same result.
        /// </summary>
        public virtual PduItem ExecuteCommand( PduItem command ) {
			IAsyncResult result = this.BeginExecuteCommand( command, null, null );

			return this.EndExecuteCommand( result );
		}

		/// <summary>
		/// The order of steps matters. The subclass hook may reject the command before it is
		/// queued; registering queues it (and in Sync mode throws if another request is pending);
		/// PushNotProcessedCommand then starts sending at once if no send is in flight. The
		/// returned result completes later from the send, receive, timeout or close paths.
		/// </summary>
		public virtual IAsyncResult BeginExecuteCommand( 
				PduItem command,
				AsyncCallback callback,
				object State ) {
			if( command == null ) {
				throw new ArgumentNullException( "command" );
			}

			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( 
					string.Format( "BeginExecuteCommand {0}", 
					command.CommandId ), "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}

			this.ValidateMessageWithConnectionState( command );

			SmppAsyncResult result = null;

			result = this.RegisterNewCommand( command, callback, State );

			this.PushNotProcessedCommand();

			return result;
		}

		/// <summary>
		/// Accepts only results produced by BeginExecuteCommand, and each result may be ended once.
		/// hasCompletedEnd is set in finally, so even an End that throws marks the result, and a
		/// second call gets InvalidOperationException.
		/// </summary>
		public virtual PduItem EndExecuteCommand( IAsyncResult result ) {
			if( result == null ) {
				throw new ArgumentNullException( "result" );
			}

			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( "EndExecuteCommand", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}

			SmppAsyncResult smppResult = result as SmppAsyncResult;

			if( smppResult == null ) {
				throw new ArgumentException( 
					"The result was not returned by a call to the BeginExecuteCommand method.", 
					"result" );
			}

			if( smppResult.hasCompletedEnd ) {
				throw new InvalidOperationException();
			}

			PduItem resultCommand = null;
			try {
				// End yields the response stored on the result, or raises the AsyncException that
				// the receive, timeout or close paths stored there.
				resultCommand = ( PduItem )smppResult.End();
			} finally {
				smppResult.hasCompletedEnd = true;
			}

			return resultCommand;
		}

		/// <summary>
		/// Completion callback for commands this class issues itself: generic_nack, enquire_link
		/// and its response, and unbind on inactivity. An error status is only traced, since no
		/// caller waits for these. Any other SmppException closes the session, and anything else is
		/// rethrown on the callback thread.
		/// </summary>
		private void OnInternalSmppCommandCompleted( IAsyncResult result ) {
			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( "OnInternalSmppCommandCompleted", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}

			try {
				this.EndExecuteCommand( result );
			} catch( SmppErrorCommandStatusException exc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
			} catch( SmppException smppExc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( smppExc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				this.SetConnectionState( SmppConnectionState.Closed );
				this.CloseAllNotProcessedCommand( smppExc.Message, smppExc.InnerException );
			} catch( Exception exc ) {
				if( this.innerSwitch.TraceError ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				throw;
			}
		}

		/// <summary>
		/// Each bind wrapper queues its request like any other command. The session state changes
		/// only when the matched response arrives with ROK status (ChangeConnectionStateESME), not
		/// when the request is sent.
		/// </summary>
		public virtual BindTransmitterResp BindTransmitter( BindTransmitter command ) {
			IAsyncResult result = this.BeginBindTransmitter( command, null, null );

			return this.EndBindTransmitter( result );
		}

		public virtual IAsyncResult BeginBindTransmitter( 
				BindTransmitter command, 
				AsyncCallback callback,
				object State	) {
			return this.BeginExecuteCommand( command, callback, State );
		}

		public virtual BindTransmitterResp EndBindTransmitter( IAsyncResult result ) {
			return ( BindTransmitterResp )this.EndExecuteCommand( result );
		}

		public virtual BindReceiverResp BindReceiver( BindReceiver command ) {
			IAsyncResult result = this.BeginBindReceiver( command, null, null );

			return this.EndBindReceiver( result );
		}

		public virtual IAsyncResult BeginBindReceiver( 
			BindReceiver command, 
			AsyncCallback callback,
			object State ) {
			return this.BeginExecuteCommand( command, callback, State );
		}

		public virtual BindReceiverResp EndBindReceiver( IAsyncResult result ) {
			return ( BindReceiverResp )this.EndExecuteCommand( result );
		}

		public virtual BindTransceiverResp BindTransceiver( BindTransceiver command ) {
			IAsyncResult result = this.BeginBindTransceiver( command, null, null );

			return this.EndBindTransceiver( result );
		}

		public virtual IAsyncResult BeginBindTransceiver( 
			BindTransceiver command, 
			AsyncCallback callback,
			object State ) {
			return this.BeginExecuteCommand( command, callback, State );
		}

		public virtual BindTransceiverResp EndBindTransceiver( IAsyncResult result ) {
			return ( BindTransceiverResp )this.EndExecuteCommand( result );
		}

		/// <summary>
		/// Whatever its status, the UnbindResp moves the state to Closed, which also closes the
		/// socket.
		/// </summary>
		public virtual UnbindResp Unbind() {
			IAsyncResult result = this.BeginUnbind( null, null );

			return this.EndUnbind( result );
		}

		public virtual IAsyncResult BeginUnbind( 
			AsyncCallback callback, 
			object State ) {
			return this.BeginExecuteCommand( new Unbind(), callback, State );
		}

		public virtual UnbindResp EndUnbind( IAsyncResult result ) {
			return ( UnbindResp )this.EndExecuteCommand( result );
		}

		/// <summary>
		/// Hook for subclasses that runs before the command is queued, so throwing here leaves both
		/// collections untouched. The base version accepts every command.
		/// </summary>
		protected virtual void ValidateMessageWithConnectionState( PduItem command ) {
			;
		}

		/// <summary>
		/// Fails waiting requests first, then queued ones, each with its own SmppException wrapping
		/// innerException; a failing callback is traced and does not stop the others. The finally
		/// clears both collections even if enumeration throws, so nothing from the old session can
		/// be matched or sent later. With nothing pending, it only traces.
		/// </summary>
		protected void CloseAllNotProcessedCommand( string Msg, Exception innerException ) {
			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( 
					string.Format( "CloseAllNotProcessedCommand Msg = '{0}', Exception ='{1}'", 
					                Msg, innerException
					), "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection"
				);
			}

			try {
				foreach( SmppAsyncResult result in this.waitingResponseHashtable.Values ) {
					try {
						result.AsyncException = new SmppException( Msg, innerException );
						result.MarkAsCompletedWithCallback( false );
					} catch( Exception exc ) {
						if( this.innerSwitch.TraceWarning ) {
							Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
						}
					}
				}

				// ToArray copies the queue, so the loop enumerates a fixed snapshot while each
				// callback runs.
				foreach( SmppAsyncResult result in this.incomingQueue.ToArray() ) {
					try {
						result.AsyncException = new SmppException( Msg, innerException );
						result.MarkAsCompletedWithCallback( false );
					} catch( Exception exc ) {
						if( this.innerSwitch.TraceWarning ) {
							Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
						}
					}
				}
			} finally {
				this.waitingResponseHashtable.Clear();
				this.incomingQueue.Clear();
			}	
		}

		/// <summary>
		/// Setting the current state again returns at once, so repeated closes neither close the
		/// socket twice nor refire the event. Entering Open or a bound state stamps ConnectionInfo.
		/// Entering Closed also closes the socket and swallows errors from that close. Handler
		/// exceptions from the event are traced, never propagated.
		/// </summary>
		protected void SetConnectionState( SmppConnectionState newState ) {
			if( this.connectionState == newState ) {
				return;
			}

			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( 
					string.Format(
						"SetConnectionState {0}",
						newState
					), "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection"
				);
			}

			SmppConnectionState oldState = this.connectionState;

			this.connectionState = newState;

			switch( this.ConnectionState ) {
				case SmppConnectionState.Open: 
					this.ConnectionInfo.SetOpened();
					break;
				case SmppConnectionState.Receiver:
				case SmppConnectionState.Transmitter:
				case SmppConnectionState.Transceiver:
					this.ConnectionInfo.SetBound();
					break;
				case SmppConnectionState.Closed:
					this.ConnectionInfo.SetClosed();
					try {
						this.Connection.Close();
					} catch( Exception exc ) {
						// it can happen power off external modem => but we don't care
						if( this.innerSwitch.TraceWarning ) {
							Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
						}
					}
					break;
			}

			try {
				if( this.onConnectionStateChanged != null ) {
					this.onConnectionStateChanged( this, new SmppStateEventArg( oldState, this.connectionState ) );
				}
			} catch( Exception exc ) {
				Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}
		}

		/// <summary>
		/// Re-arms the read loop after a PDU has been handled. Unlike ReadIncomingCommandLength, it
		/// skips the read once the session is closed and turns socket errors into a close instead
		/// of letting them escape the I/O callback.
		/// </summary>
		protected void BeginReadIncomingCommandLength() {
			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( "BeginReadIncomingCommandLength", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}

			try {
				if( this.ConnectionState != SmppConnectionState.Closed
						&& this.ConnectionState != SmppConnectionState.NotSpecified ) {
					this.ReadIncomingCommandLength();
				}
			} catch( SocketException exc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				this.SetConnectionState( SmppConnectionState.Closed );
				this.CloseAllNotProcessedCommand( "The socket error occurs.", exc );
			} catch( ObjectDisposedException exc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				this.SetConnectionState( SmppConnectionState.Closed );
				this.CloseAllNotProcessedCommand( "The socket error occurs.", exc );
			} catch( Exception exc ) {
				if( this.innerSwitch.TraceError ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				throw;
			}
		}

		/// <summary>
		/// Requests only the header bytes still missing. With 0 already read it asks for 4 bytes at
		/// offset 0; with 3 read it asks for 1 byte at offset 3.
		/// </summary>
		protected void ReadIncomingCommandLength() {
			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( "ReadIncomingCommandLength", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}
			this.ConnectionInfo.SetDataBeginReceive();
			this.receivingAsyncResult = this.Connection.BeginReceive( 
				this.incomingCommandLengthBuffer,
				this.incomingCommandLengthBytesRead,
				4 - this.incomingCommandLengthBytesRead, 
				SocketFlags.None,
				new AsyncCallback( this.OnReadIncomingCommandLengthCompleted ),
				this );
		}

		/// <summary>
		/// EndReceive reports how many bytes this read delivered, and adding the earlier partial
		/// count gives the header total. Example: a first read returns 2, so 2 is stored and a read
		/// for 2 more is posted; the next returns 2, making 4, and the length is decoded.
		/// </summary>
		protected void OnReadIncomingCommandLengthCompleted( IAsyncResult result ) 	{
			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( "OnReadIncomingCommandLengthCompleted", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}

			try {
				this.receivingAsyncResult = null;
				int length = this.Connection.EndReceive( result );
				// A result of zero must stay zero, so the close branch below still detects end of
				// stream after a partial header.
				if( length > 0 ) {
					length += this.incomingCommandLengthBytesRead;
				}
				// The count is reset before branching so the next PDU starts its header at offset
				// 0; only the partial-header branch restores it.
				this.incomingCommandLengthBytesRead = 0;

				if( length == 4 ) {
					this.incomingCommandLength = 
						BigEndianHelper.ByteToUInt32( incomingCommandLengthBuffer, 0 );

					// The 4 header bytes count as already received, because they are copied into
					// the PDU buffer below.
					this.totalIncomingCommandBodyLength = 4;

					// A length above int.MaxValue cannot serve as an int buffer size or count, so
					// the session is closed instead of reading it.
					if( this.incomingCommandLength > int.MaxValue ) {
						this.SetConnectionState( SmppConnectionState.Closed );
						this.CloseAllNotProcessedCommand( 
							"The command length is out of range.", 
							new SmppException() );
						return;
					}

					// A length of 4 or less leaves no body to read, so the header is dropped and
					// the next one is read.
					if( this.incomingCommandLength > 4 ) {
						if( this.incomingCommandBuffer == null 
								|| this.incomingCommandBuffer.Length < 4 ) {
							this.incomingCommandBuffer = new byte[ 1024 ];
						}

						this.incomingCommandBuffer[ 0 ] = this.incomingCommandLengthBuffer[ 0 ];
						this.incomingCommandBuffer[ 1 ] = this.incomingCommandLengthBuffer[ 1 ];
						this.incomingCommandBuffer[ 2 ] = this.incomingCommandLengthBuffer[ 2 ];
						this.incomingCommandBuffer[ 3 ] = this.incomingCommandLengthBuffer[ 3 ];

						this.ReadIncomingCommandBody();
					} else {
						this.ReadIncomingCommandLength();
					}
				} else if( length == 0 ) {
					this.SetConnectionState( SmppConnectionState.Closed );
					this.CloseAllNotProcessedCommand( 
						"The socket connection has been closed by server.", 
						new SmppException() );
				} else {
					// Partial header: the bytes received so far are kept, and a read for the rest
					// is posted.
					this.incomingCommandLengthBytesRead = length;
					this.ReadIncomingCommandLength();
				}
			} catch( SocketException exc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				this.SetConnectionState( SmppConnectionState.Closed );
				this.CloseAllNotProcessedCommand( "The socket error occurs.", exc );
			} catch( ObjectDisposedException exc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				this.SetConnectionState( SmppConnectionState.Closed );
				this.CloseAllNotProcessedCommand( "The socket error occurs.", exc );
			} catch( Exception exc ) {
				if( this.innerSwitch.TraceError ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				throw;
			}
		}

		/// <summary>
		/// Reads the rest of the PDU after the bytes already held, growing the buffer when it is
		/// full. Growth doubles the size, capped at the PDU length rounded up to the next multiple
		/// of 1024. Example: for a 3000-byte PDU and a 1024-byte buffer, at 1024 received the
		/// buffer becomes min(2048, 3072) = 2048 and 1024 bytes are requested; at 2048 it becomes
		/// min(4096, 3072) = 3072 and the last 952 are requested.
		/// </summary>
		protected void ReadIncomingCommandBody() {
			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( "ReadIncomingCommandBody", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}

			int received = ( int ) this.totalIncomingCommandBodyLength;
			// This cannot overflow int, because lengths above int.MaxValue were rejected when the
			// header was read.
			int remaining = ( int ) ( this.incomingCommandLength - this.totalIncomingCommandBodyLength );

			if( this.incomingCommandBuffer.Length <= received ) {
				long target = ( ( long ) this.incomingCommandLength / 1024 + 1 ) * 1024;
				long newSize = Math.Min( Math.Min( ( long ) this.incomingCommandBuffer.Length * 2, target ), int.MaxValue );
				Array.Resize( ref this.incomingCommandBuffer, ( int ) newSize );
			}

			this.ConnectionInfo.SetDataBeginReceive();
			this.receivingAsyncResult = this.Connection.BeginReceive( 
				this.incomingCommandBuffer,
				received,
				Math.Min( remaining, this.incomingCommandBuffer.Length - received ), 
				SocketFlags.None,
				new AsyncCallback( this.OnReadIncomingCommandBodyCompleted ),
				this );
		}

		/// <summary>
		/// Applies the client side of the state machine when a response is matched to a request.
		/// Only a ROK bind response binds the session, while an UnbindResp closes it regardless of
		/// its status.
		/// </summary>
		protected void ChangeConnectionStateESME( PduItem incomingCommand ) {
			if( incomingCommand is BindReceiverResp 
					&& incomingCommand.CommandStatus == SmppCommandStatus.ROK ) {
				this.SetConnectionState( SmppConnectionState.Receiver );
			} else if( incomingCommand is BindTransceiverResp 
					&& incomingCommand.CommandStatus == SmppCommandStatus.ROK ) {
				this.SetConnectionState( SmppConnectionState.Transceiver );
			} else if( incomingCommand is BindTransmitterResp 
					&& incomingCommand.CommandStatus == SmppCommandStatus.ROK ) {
				this.SetConnectionState( SmppConnectionState.Transmitter );
			} else if( incomingCommand is UnbindResp ) {
				this.SetConnectionState( SmppConnectionState.Closed );
			}
		}

		/// <summary>
		/// Applies the server side of the state machine: receiving a bind request binds the session
		/// at once, before OnNewSmppCommand sees it and before any response is sent.
		/// </summary>
		protected void ChangeConnectionStateSMSC( PduItem incomingCommand ) {
			if( incomingCommand is BindReceiver ) {
				this.SetConnectionState( SmppConnectionState.Receiver );
			} else if( incomingCommand is BindTransceiver ) {
				this.SetConnectionState( SmppConnectionState.Transceiver );
			} else if( incomingCommand is BindTransmitter ) {
				this.SetConnectionState( SmppConnectionState.Transmitter );
			}
		}

		/// <summary>
		/// Queues a GenericNack through the normal send path, using sequence number 0 when the
		/// offending PDU could not be parsed. If queuing fails, for example in Sync mode while
		/// another request is pending, the session is closed.
		/// </summary>
		protected void SendInternalGenericNackCommand( SmppCommandStatus cmdStatus, uint SequenceNumber ) {
			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( 
					string.Format( "SendInternalGenericNackCommand Status = {0}, SequenceNumber = {1}", 
					cmdStatus, SequenceNumber ), "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}

			try {
				GenericNack nick = new GenericNack();
				nick.SequenceNumber = SequenceNumber;
				nick.CommandStatus = cmdStatus;

				this.BeginExecuteCommand( nick, new AsyncCallback( this.OnInternalSmppCommandCompleted ), null );
			} catch( Exception exc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				this.SetConnectionState( SmppConnectionState.Closed );
				this.CloseAllNotProcessedCommand( "The socket error occurs.", exc );
			}
		}

		/// <summary>
		/// Completes a PDU read. A short read adds to the running total and posts another body
		/// read; a full read parses the PDU from offset 0 and dispatches it by type. After
		/// dispatch, or after a parse error answered with a GenericNack, the last line posts the
		/// next header read. The early returns skip it because the session is closed or another
		/// body read is already pending.
		/// </summary>
		protected void OnReadIncomingCommandBodyCompleted( IAsyncResult result ) {
			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( "OnReadIncomingCommandBodyCompleted", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}

			try {
				this.receivingAsyncResult = null;
				int length = this.Connection.EndReceive( result );

				if( length == 0 ) {
					this.SetConnectionState( SmppConnectionState.Closed );
					this.CloseAllNotProcessedCommand( 
						"The socket connection has been closed by server.", 
						new SmppException() );
					return;
				}

				// Example: a length of 100 with 4 bytes held needs 96 more; a read of 60 makes the
				// total 64, and the next read asks for 36.
				if( length < ( this.incomingCommandLength - this.totalIncomingCommandBodyLength ) ) {
					this.totalIncomingCommandBodyLength = 
						this.totalIncomingCommandBodyLength + ( uint ) length;

					this.ReadIncomingCommandBody();
					return;
				}

				this.connectionInfo.SetLastCommandReceived();

				if( this.innerSwitch.TraceVerbose ) {
					Trace.WriteLine( "Receive Smpp Command:", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
					Trace.WriteLine( 
						HexDump.ToString( this.incomingCommandBuffer, ( int ) this.incomingCommandLength ),
						"Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection"
						);
				}

				int parseLength = 0;
				PduItem incomingCommand = PduItem.Parser( 
					this.incomingCommandBuffer,
					0,
					( int ) this.incomingCommandLength,
					out parseLength );

				if( this.innerSwitch.TraceInfo ) {
					Trace.WriteLine( 
						string.Format( "Receive Smpp Command: {0}", incomingCommand.CommandId ),
						"Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}

				// Responses are matched by sequence number under the lock. An unmatched response,
				// such as one arriving after its request timed out, is answered with a GenericNack
				// carrying InvDftMsgId.
				if( incomingCommand is PduRespItem ) {
					if( this.innerSwitch.TraceInfo ) {
						Trace.WriteLine( "incomingCommand is PduRespItem", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
					}
					lock( this ) {
						SmppAsyncResult result2 = ( SmppAsyncResult )this.waitingResponseHashtable[ incomingCommand.SequenceNumber ];
						if( result2 != null ) {
							// The state is updated before the request completes, so a caller
							// returning from EndBindTransmitter already sees the bound state.
							this.ChangeConnectionStateESME( incomingCommand );

							this.waitingResponseHashtable.Remove( incomingCommand.SequenceNumber );
							result2.SmppResponseCommand = incomingCommand;

							if( this.ThrowExceptionOnErrorResponse 
								&& result2.SmppResponseCommand.CommandStatus != SmppCommandStatus.ROK ) {
								result2.AsyncException = 
									new SmppErrorCommandStatusException( incomingCommand.CommandStatus );
							}

							// The finally refills the pipeline even if a completion callback
							// throws, since removing this entry may have freed an outstanding
							// slot.
							try {
								result2.MarkAsCompletedWithCallback( false );
							} finally {
								this.PushNotProcessedCommand();
							}
						} else {
							this.SendInternalGenericNackCommand( 
								SmppCommandStatus.InvDftMsgId, 
								incomingCommand.SequenceNumber );
						}
					}
				} else if( incomingCommand is GenericNack ) {
					if( this.innerSwitch.TraceInfo ) {
						Trace.WriteLine( "incomingCommand is GenericNack", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
					}

					// Sequence number 0 cannot be tied to a request, so such a nack is reported
					// through OnGenericNackCommand. A nonzero one fails the matching request, and
					// an unmatched one is ignored.
					if( incomingCommand.SequenceNumber == 0 ) {
						try {
							if( this.onGenericNackCommand != null ) {
								this.onGenericNackCommand( this, new SmppCommandEventArg( incomingCommand, null ) );
							}
						} catch( Exception exc ) {
							Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
						}
					} else {
						lock( this ) {
							SmppAsyncResult result2 = ( SmppAsyncResult )this.waitingResponseHashtable[ incomingCommand.SequenceNumber ];
							if( result2 != null ) {
								this.waitingResponseHashtable.Remove( incomingCommand.SequenceNumber );
								result2.SmppResponseCommand = incomingCommand;

								// Unlike other responses, a matched GenericNack gets the exception
								// whatever its status value.
								if( this.ThrowExceptionOnErrorResponse ) {
									result2.AsyncException = 
										new SmppErrorCommandStatusException( incomingCommand.CommandStatus );
								}

								try {
									result2.MarkAsCompletedWithCallback( false );
								} finally {
									this.PushNotProcessedCommand();
								}
							}
						}
					}
				} else if( incomingCommand is EnquireLink && this.AutoEnquireLinkResponse ) {
					if( this.innerSwitch.TraceInfo ) {
						Trace.WriteLine( "incomingCommand is EnquireLink && this.AutoEnquireLinkResponse", 
							"Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
					}

					EnquireLinkResp response = new EnquireLinkResp();
					response.SequenceNumber = incomingCommand.SequenceNumber;

					this.BeginExecuteCommand( response, new AsyncCallback( this.OnInternalSmppCommandCompleted ), null );
				} else if( incomingCommand is AlertNotification ) {
					if( this.innerSwitch.TraceInfo ) {
						Trace.WriteLine( "incomingCommand is AlertNotification", 
							"Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
					}

					try {
						if( this.onAlertNotificationCommand != null ) {
							this.onAlertNotificationCommand( this, new SmppCommandEventArg( incomingCommand, null ) );
						}
					} catch( Exception exc ) {
						Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
					}
				} else if( incomingCommand is Outbind ) {
					if( this.innerSwitch.TraceInfo ) {
						Trace.WriteLine( "incomingCommand is Outbind", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
					}

					try {
						if( this.onOutbindCommand != null ) {
							this.onOutbindCommand( this, new SmppCommandEventArg( incomingCommand, null ) );
						}
					} catch( Exception exc ) {
						Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
					}
				} else {
					if( this.innerSwitch.TraceInfo ) {
						Trace.WriteLine( "incomingCommand", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
					}

					this.ChangeConnectionStateSMSC( incomingCommand );

					try {
						if( this.onNewSmppCommand != null ) {
							this.onNewSmppCommand( this, new SmppCommandEventArg( incomingCommand, null ) );
						}
					} catch( Exception exc ) {
						Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
					}
				}
			} catch( NeedMoreDataException exc ) {
				if( this.innerSwitch.TraceInfo ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				this.SendInternalGenericNackCommand( SmppCommandStatus.InvCmdLen, 0 );
			} catch( UnknownSmppCommandException exc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				this.SendInternalGenericNackCommand( SmppCommandStatus.InvCmdId, 0 );
			} catch( WrongMandatoryParameterException exc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				this.SendInternalGenericNackCommand( SmppCommandStatus.InvCmdLen, 0 );
			} catch( WrongOptionalParameterException exc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				this.SendInternalGenericNackCommand( SmppCommandStatus.OptParNotAllwd, 0 );
			} catch( SocketException exc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				this.SetConnectionState( SmppConnectionState.Closed );
				this.CloseAllNotProcessedCommand( "The socket error occurs.", exc );
			} catch( ObjectDisposedException exc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				this.SetConnectionState( SmppConnectionState.Closed );
				this.CloseAllNotProcessedCommand( "The socket error occurs.", exc );
			} catch( Exception exc ) {
				if( this.innerSwitch.TraceError ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				throw;
			}

			this.BeginReadIncomingCommandLength();
		}

		/// <summary>
		/// Serialises the head of incomingQueue into the reused buffer and starts sending it. The
		/// head is only peeked, so it stays visible to NotProcessedCommandList and is dequeued once
		/// the send completes. The buffer is rewound but not cleared, so bytes past
		/// outgoingCommandLength may be left from a larger earlier PDU; they are never sent.
		/// </summary>
		protected void SendSmppCommand() {
			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( "SendSmppCommand", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}

			SmppAsyncResult result;

			lock( this ) {
				if( this.incomingQueue.Count > 0 ) {
					result = ( SmppAsyncResult )this.incomingQueue.Peek();

					// CommandLength alone bounds what is sent, so it must equal the number of
					// bytes WriteBuffer produces.
					this.outgoingCommandLength = result.SmppRequestCommand.CommandLength;

					this.outgoingCommandBuffer.Position = 0;
					result.SmppRequestCommand.WriteBuffer( new BinaryWriter( this.outgoingCommandBuffer, Encoding.ASCII ) );

					if( this.innerSwitch.TraceVerbose ) {
						Trace.WriteLine( 
							string.Format( "Send Smpp Command: {0} CommandLength: {1}",
							result.SmppRequestCommand.CommandId,
							this.outgoingCommandLength ),
							"Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection"
							);

						Trace.WriteLine( 
							HexDump.ToString( this.outgoingCommandBuffer.GetBuffer(), ( int )this.outgoingCommandLength ),
							"Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection"
							);
					}

					this.ConnectionInfo.SetDataBeginSend();
					this.sendingAsyncResult = this.Connection.BeginSend( 
						this.outgoingCommandBuffer.GetBuffer(),
						0,
						( int )this.outgoingCommandLength,
						SocketFlags.None,
						new AsyncCallback( this.OnSendCommandCompleted ),
						this );

					// If the send finished synchronously, its callback already ran and cleared the
					// field before BeginSend returned. Without resetting it here, the field would
					// keep a finished result and PushNotProcessedCommand would never send again.
					if( this.sendingAsyncResult.CompletedSynchronously ) {
						this.sendingAsyncResult = null;
					}
				}
			}
		}

		/// <summary>
		/// A send that returns 0 is treated as a closed connection, and one shorter than the PDU
		/// raises SmppException, which the general catch traces and rethrows. On success the head
		/// request leaves incomingQueue. If its command type has a response, it is timestamped for
		/// RunResponseTimer and parked in waitingResponseHashtable; otherwise it is completed at
		/// once. A sequence number already waiting makes Add throw.
		/// </summary>
		protected void OnSendCommandCompleted( IAsyncResult result ) {
			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( "OnSendCommandCompleted", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}

			try {
				int length = this.Connection.EndSend( result );

				if( length == 0 ) {
					this.SetConnectionState( SmppConnectionState.Closed );
					this.CloseAllNotProcessedCommand( 
						"The socket connection has been closed by server.", 
						new SmppException() );
					return;
				}

				if( length < this.outgoingCommandLength ) {
					throw new SmppException();
				}

				this.connectionInfo.SetLastCommandSent();

				lock( this ) {
					SmppAsyncResult smppResult = ( SmppAsyncResult )this.incomingQueue.Peek();
					this.incomingQueue.Dequeue();

					if( smppResult.SmppRequestCommand.CommandInformation.HasResponse ) {
						smppResult.StartedAsyncTime = DateTime.Now;
						this.waitingResponseHashtable.Add( 
							smppResult.SmppRequestCommand.SequenceNumber, smppResult );
					} else {
						smppResult.MarkAsCompletedWithCallback( false );
					}
				}
			} catch( SocketException exc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				this.SetConnectionState( SmppConnectionState.Closed );
				this.CloseAllNotProcessedCommand( "The socket error occurs.", exc );
			} catch( ObjectDisposedException exc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				this.SetConnectionState( SmppConnectionState.Closed );
				this.CloseAllNotProcessedCommand( "The socket error occurs.", exc );
			} catch( Exception exc ) {
				if( this.innerSwitch.TraceError ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
				throw;
			} finally {
				// The finally always frees the send slot and tries the next queued request,
				// whatever happened above.
				lock( this ) {
					this.sendingAsyncResult = null;
				}

				this.PushNotProcessedCommand();
			}
		}

		/// <summary>
		/// Starts the next send only if none is in flight. In Async mode it also needs fewer than
		/// MaximumNumberOfOutstanding requests awaiting replies: with the default of 10 and 10
		/// waiting, the queue holds until a response or a timeout removes one. Sync mode skips the
		/// count because RegisterNewCommand already allows only one request. Monitor locks are
		/// re-entrant, so code already holding the lock, as the response handler does, can call
		/// this.
		/// </summary>
		protected void PushNotProcessedCommand() {
			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( "PushNotProcessedCommand", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}

			lock( this ) {
				if( this.sendingAsyncResult == null ) 	{
					if( this.Mode == SmppConnectionMode.Async ) {
						if( this.waitingResponseHashtable.Count < this.MaximumNumberOfOutstanding ) {
							this.SendSmppCommand();
						}
					} else if( this.Mode == SmppConnectionMode.Sync ) {
						this.SendSmppCommand();
					}
				}
			}
		}

		/// <summary>
		/// Wraps the command with the caller's callback and state and appends it to the send queue.
		/// In Sync mode, a second request while anything is queued or awaiting a response throws
		/// CommandAlreadyProcessedException, and this includes internal commands such as an
		/// automatic enquire_link reply.
		/// </summary>
		protected SmppAsyncResult RegisterNewCommand( 
			PduItem command, AsyncCallback callback, object State ) {

			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( 
					string.Format( "RegisterNewCommand Id = '{0}', SequenceNumber='{1}'", 
					command.CommandId, command.SequenceNumber ), "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}

			SmppAsyncResult result = null;

			lock( this ) {
				if( this.Mode == SmppConnectionMode.Sync ) {
					if( this.waitingResponseHashtable.Count != 0 
								|| this.incomingQueue.Count != 0 ) {
						throw new CommandAlreadyProcessedException();
					}
				}

				result = new SmppAsyncResult( 
					command,
					callback,
					State );

				this.incomingQueue.Enqueue( result );
			}

			return result;
		}

		/// <summary>
		/// Chooses the checks by state. An Open session has only the session-init and response
		/// limits; a bound one has the enquire-link, inactivity and response limits; a closed or
		/// unspecified one has none. Reading ConnectionState here also closes the session if the
		/// socket has dropped.
		/// </summary>
		private void OnTimerCallback( object state ) {
			if( this.innerSwitch.TraceVerbose ) {
				Trace.WriteLine( 
					string.Format( "OnTimerCallback ConnectionState = {0}", 
					ConnectionState ), "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}

			switch( this.ConnectionState ) {
				case SmppConnectionState.Open:
					this.RunSessionInitTimer();
					this.RunResponseTimer();
					break;
				case SmppConnectionState.Transmitter:
				case SmppConnectionState.Receiver:
				case SmppConnectionState.Transceiver:
					this.RunEnquireLinkTimer();
					this.RunInactivityTimer();
					this.RunResponseTimer();
					break;
				case SmppConnectionState.NotSpecified:
				case SmppConnectionState.Closed:
					break;
			}
		}

		private void RunSendDataTimeout() {
			if( this.connectionSendDataTimeout > 0 && this.sendingAsyncResult != null ) {
				if( ( DateTime.Now - this.ConnectionInfo.DataBeginSend ).TotalSeconds
					> this.connectionSendDataTimeout ) {

					if( this.innerSwitch.TraceInfo ) {
						Trace.WriteLine( 
							string.Format( "RunSendDataTimer ConnectionState = {0}", 
							ConnectionState ), "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
					}

					this.SetConnectionState( SmppConnectionState.Closed );
					this.CloseAllNotProcessedCommand( "The session init timeout.", 
						new SessionInitTimeoutException() );
				}
			}
		}

		private void RunReceiveDataTimeout() {
			if( this.connectionReceiveDataTimeout > 0 && this.receivingAsyncResult != null ) {
				if( ( DateTime.Now - this.ConnectionInfo.DataBeginReceive ).TotalSeconds
						> this.connectionReceiveDataTimeout ) {

					if( this.innerSwitch.TraceInfo ) {
						Trace.WriteLine( 
							string.Format( "RunReceiveDataTimeout ConnectionState = {0}", 
							ConnectionState ), "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
					}

					this.SetConnectionState( SmppConnectionState.Closed );
					this.CloseAllNotProcessedCommand( "The session init timeout.", 
						new SessionInitTimeoutException() );
				}
			}
		}

		/// <summary>
		/// Measured from the moment the state became Open and checked only while it is still Open,
		/// so binding in time stops it. Example: with a limit of 10, a session opened 11 seconds
		/// ago and still unbound is closed.
		/// </summary>
		private void RunSessionInitTimer() {
			if( this.sessionInitTimeout > 0 ) {
				if( ( DateTime.Now - this.ConnectionInfo.Opened ).TotalSeconds 
						> this.sessionInitTimeout ) {

					if( this.innerSwitch.TraceInfo ) {
						Trace.WriteLine( 
							string.Format( "RunSessionInitTimer ConnectionState = {0}", 
									ConnectionState ), "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
					}

					this.SetConnectionState( SmppConnectionState.Closed );
					this.CloseAllNotProcessedCommand( "The session init timeout.", 
						new SessionInitTimeoutException() );
				}
			}
		}

		/// <summary>
		/// Sends an enquire_link when no response is awaited and the link has been idle longer than
		/// the timeout, idle meaning since the later of the last PDU received or sent. Example:
		/// with a timeout of 30, a last receive 40 s ago and a last send 35 s ago, the later one is
		/// 35 s, which exceeds 30, so one is sent. Sending it updates LastCommandSent, so the next
		/// one waits a full period.
		/// </summary>
		private void RunEnquireLinkTimer() {
			if( this.enquireLinkTimeout > 0 && this.waitingResponseHashtable.Count == 0 ) {
				DateTime recentTime = (this.ConnectionInfo.LastCommandReceived > this.ConnectionInfo.LastCommandSent) ? 
					this.ConnectionInfo.LastCommandReceived : this.ConnectionInfo.LastCommandSent;

				if( ( DateTime.Now - recentTime ).TotalSeconds > this.enquireLinkTimeout ) {
					if( this.innerSwitch.TraceInfo ) {
						Trace.WriteLine( 
							string.Format( "RunEnquireLinkTimer ConnectionState = {0}", 
									ConnectionState ), "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
					}
					try {
						EnquireLink link = new EnquireLink();
						this.BeginExecuteCommand( 
							link,
							new AsyncCallback( this.OnInternalSmppCommandCompleted ),
							null );
					} catch( Exception exc ) {
						if( this.innerSwitch.TraceWarning ) {
							Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
						}
						this.SetConnectionState( SmppConnectionState.Closed );
						this.CloseAllNotProcessedCommand( "The enquire link timer failed.", exc );
					}
				}
			}
		}

		/// <summary>
		/// When nothing is queued or awaited and there has been no traffic for longer than the
		/// timeout, the session unbinds itself, and the UnbindResp then closes it. A shorter
		/// enquire-link timeout keeps traffic flowing and so keeps this check from ever firing.
		/// </summary>
		private void RunInactivityTimer() {
			if( this.inactivityTimeout > 0 ) {
				lock( this ) {
					if( this.waitingResponseHashtable.Count == 0 
							&& this.incomingQueue.Count == 0) {

						DateTime recentTime = 
							(this.ConnectionInfo.LastCommandReceived > this.ConnectionInfo.LastCommandSent) ? 
						this.ConnectionInfo.LastCommandReceived : this.ConnectionInfo.LastCommandSent;

						if( ( DateTime.Now - recentTime ).TotalSeconds > this.inactivityTimeout ) {
							if( this.innerSwitch.TraceInfo ) {
								Trace.WriteLine( 
									string.Format( "RunInactivityTimer ConnectionState = {0}", 
									ConnectionState ), "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
							}
							try {
								this.BeginUnbind( 
									new AsyncCallback( this.OnInternalSmppCommandCompleted ),
									null );
							} catch( Exception exc ) {
								if( this.innerSwitch.TraceWarning ) {
									Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
								}
								this.SetConnectionState( SmppConnectionState.Closed );
								this.CloseAllNotProcessedCommand( "The enquire link timer failed.", exc );
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs only when nothing at all has been received for longer than the timeout, so any
		/// incoming PDU defers every pending timeout. It then fails the first waiting request that
		/// was sent longer ago than the limit, using ResponseTimeoutException, and stops. The break
		/// ends enumeration right after the table changed, so further expired requests are handled
		/// on later ticks, one per second.
		/// </summary>
		private void RunResponseTimer() {
			if( this.responseTimeout > 0 ) {
				lock( this ) {
					if( this.waitingResponseHashtable.Count > 0 ) {
						TimeSpan ts = DateTime.Now - this.ConnectionInfo.LastCommandReceived;

						if( ts.TotalSeconds > this.responseTimeout ) {
							if( this.innerSwitch.TraceInfo ) {
							    Trace.WriteLine( 
							        string.Format( "RunResponseTimer ConnectionState = {0}", 
							        ConnectionState ), "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
							}

							foreach( SmppAsyncResult result in this.waitingResponseHashtable.Values ) {
								if (result.StartedAsyncTime == DateTime.MinValue) continue; 
								// if the result is not sent we should not check it
								if( ( DateTime.Now - result.StartedAsyncTime ).TotalSeconds > this.responseTimeout ) {
									this.waitingResponseHashtable.Remove( result.SmppRequestCommand.SequenceNumber );
									result.AsyncException = new ResponseTimeoutException();
									result.MarkAsCompletedWithCallback( false );

									// Removing the entry frees an outstanding slot, so the queue
									// is pushed before leaving.
									this.PushNotProcessedCommand();
									break;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Performs the same teardown as Close with its own message, except that errors are traced
		/// rather than thrown and the OnClose hook is not called.
		/// </summary>
		public void Dispose() {
			if( this.innerSwitch.TraceInfo ) {
				Trace.WriteLine( "Dispose", "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
			}

			try {
				this.SetConnectionState( SmppConnectionState.Closed );
				this.CloseAllNotProcessedCommand( "Connection Disposed", new SmppException() );
			} catch( Exception exc ) {
				if( this.innerSwitch.TraceWarning ) {
					Trace.WriteLine( exc, "Prirador.SharePoint.AlertSendJob.Net.Smpp.SmppConnection" );
				}
			}
		}
	}
}
