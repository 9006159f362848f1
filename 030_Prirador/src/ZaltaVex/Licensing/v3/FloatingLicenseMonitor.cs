/*
 * Keeps a floating-licence seat with a network licence server. FindNetworkServer locates the
 * server: it asks over loopback when the port is already taken, and otherwise sends a UDP Locate
 * and waits for the server to connect back over TCP. It accepts the signed Welcome and keeps its
 * session key. Each later request opens a fresh TCP connection through SendMessage, and every
 * non-success result raises Failure. A background heartbeat resends InUse and reconnects once when
 * the server is lost. _serverEp and _sessionKey are the shared state, and a null _serverEp always
 * means no server is known.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;

using System.Security.Cryptography;


namespace ZaltaVex.Licensing.v3 {
	internal sealed class FloatingLicenseMonitor : IDisposable {
		readonly FloatingLimit _limit;

		/// <summary>
		/// Set by Start under SecureLicenseManager.AsyncLock and cleared by the heartbeat thread
		/// itself when its loop ends, so a non-null value means a heartbeat is running or still
		/// stopping.
		/// </summary>
		Thread _heartbeatThread;
		/// <summary>
		/// Null until a Welcome reply passes CheckMessage. ReconnectToServer and ReturnReconnect
		/// clear it to force a fresh search, and SendMessage returns NoServer while it is null.
		/// </summary>
		IPEndPoint _serverEp;

		/// <summary>
		/// Stop sets _stopEvent to ask the heartbeat loop to leave. The loop resets _stoppedEvent
		/// on entry and sets it on exit, and Stop waits on that signal.
		/// </summary>
		readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
		readonly ManualResetEvent _stoppedEvent = new ManualResetEvent(false);
		/// <summary>
		/// Taken from the Welcome reply's Data and passed as the key to ToBinary and Decrypt for
		/// every message after the search.
		/// </summary>
		byte[] _sessionKey;

		readonly IPEndPoint _localEp;
		readonly IPEndPoint _broadcastEp;
		readonly IPEndPoint _multicastEp;

		/// <summary>
		/// Only decides whether SendHeartbeat reports caught exceptions.
		/// </summary>
		internal bool _developerMode = false;
		
		public event NetworkMessageEventHandler Failure;
		/// <summary>
		/// Raised through ReturnResult for every non-success result, and by FindNetworkServer
		/// whenever it ends without a server.
		/// </summary>
		void OnFailure(NetworkMessageEventArgs e) {
			if (Failure != null)
				Failure(this, e);
		}

		bool _disposed = false;
		public FloatingLicenseMonitor(FloatingLimit limit) {
			_limit = limit;
			_localEp = new IPEndPoint(IPAddress.Any, limit.Port);
			_broadcastEp = new IPEndPoint(IPAddress.Broadcast, limit.Port);
			// Multicast is tried first. The broadcast endpoint is used only for the second
			// attempt, and both use the limit's port.
			_multicastEp = new IPEndPoint(new IPAddress(new byte[] { 224, 224, 224, 224 }), limit.Port);
		}
		void Dispose(bool disposing) {
			if (disposing) {
				// Stop must run before _disposed is set, because Stop throws
				// ObjectDisposedException once the flag is true. The finalizer path (disposing
				// false) touches nothing.
				Stop(1000);
				_stopEvent.Close();
				_stoppedEvent.Close();
				
				_disposed = true;
			}
		}
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		~FloatingLicenseMonitor() {
			Dispose(false);
		}
		public IPAddress ServerAddress {
			get { return _serverEp == null ? null : _serverEp.Address; }
		}
		/// <summary>
		/// Returns true at once if a server is already known. Binding the TCP listener to the
		/// limit's port decides the route: if the port is already in use, the process holding it is
		/// asked over loopback; otherwise a Locate goes out by multicast and the method waits for
		/// the server to connect back to the listener.
		/// </summary>
		public bool FindNetworkServer(int timeout) {
			if (_disposed)
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			// Returns false without searching when neither caller check passes.
			if (!Check.CalledByType(typeof(FloatingLimit)) && !Check.CalledByThisType())
				return false;
			if (_serverEp != null)
				return true;
			TimeoutWrapper timeoutWrapper = new TimeoutWrapper(timeout);
			IPEndPoint remoteEndpoint = null;
			IAsyncResult asyncResult = null;
			NetworkMessage message = new NetworkMessage(NetworkMessageCommand.Locate);
			message.Values["IsolationKey"] = _limit.GetIsolationKey();
			// Serialised with a null key because no session key exists before the Welcome arrives.
			byte[] data = message.ToBinary(null);
			_serverEp = null;
			try {
			using (Socket socketListen = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
				socketListen.Blocking = true;
				using (Socket socketAccept = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
					try {
					socketAccept.Blocking = true;
					try {
						socketAccept.Bind(_localEp);
						socketAccept.Listen(1);
					} 
					catch (SocketException ex) {
						// 10048 is the Winsock address-in-use error. Any other bind failure is
						// reported and rethrown.
						if (ex.ErrorCode != 10048) {
							this.ReportError("E_UnexpectedValidate", _limit, ex, ErrorSeverity.Low);
							throw;
						}
						using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
							try {
								s.Blocking = true;
								s.Connect(new IPEndPoint(IPAddress.Loopback, _limit.Port));
								remoteEndpoint = s.RemoteEndPoint as IPEndPoint;
								s.Send(data);
								byte[] buffer = new byte[512];
								// The Welcome reply is read with a single receive into a fixed
								// 512-byte buffer, bounded by what remains of the timeout.
								asyncResult = s.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, null, null);
								if (!asyncResult.AsyncWaitHandle.WaitOne(timeoutWrapper.RemainingTime, false))
									return false;
								s.EndReceive(asyncResult);
								NetworkMessage response = NetworkMessage.FromBinary(buffer, null);
								CloseSocket(s);
								// Accepted only when the reply is a Welcome and its RSA signature
								// checks. The stored endpoint pairs the peer's address with the
								// limit's port.
								if (remoteEndpoint != null && response.Command == NetworkMessageCommand.Welcome && CheckMessage(response)) {
									_sessionKey = response.Data;
									_serverEp = new IPEndPoint(remoteEndpoint.Address, _limit.Port);
									return true;
								}
								else {
									return false;
								}
							}
							catch (Exception ex2) {
								this.ReportError("E_UnexpectedValidate", _limit, ex2, ErrorSeverity.Low);
								SocketException ex3 = ex2 as SocketException;
								if (ex3 == null) {
									throw;
								}
								// These connection errors are swallowed, so control leaves the
								// loopback attempt and carries on to the multicast search below.
								// Any other error is rethrown.
								switch (ex3.ErrorCode) {
									case 10051: //WSAENETUNREACH
									case 10054: //WSAECONNRESET
									case 10060: //WSAETIMEDOUT
									case 10061: //WSAECONNREFUSED
									case 10065: //WSAEHOSTUNREACH
										break;
									default:
										throw;
								}
							}
						}
					}
					socketListen.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
					// A time-to-live of 1 keeps the multicast datagram from being forwarded beyond
					// the local network. The Broadcast option is needed before sending to the
					// broadcast address.
					socketListen.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
					socketListen.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
					socketListen.SendTo(data, _multicastEp);
					if (timeoutWrapper.Expired) {
						return false;
					}
					// The server is expected to answer the datagram by opening a TCP connection to
					// the listener bound above.
					asyncResult = socketAccept.BeginAccept(null, null);
					if (!asyncResult.AsyncWaitHandle.WaitOne(timeoutWrapper.RemainingTime, false)) {
						if (timeoutWrapper.Expired) {
							return false;
						}
						// If the wait ended before the budget ran out, the broadcast attempt gets
						// a new full timeout rather than the remainder.
						timeoutWrapper = new TimeoutWrapper(timeout);
						socketListen.SendTo(data, _broadcastEp);
						asyncResult = socketAccept.BeginAccept(null, null);
						if (!asyncResult.AsyncWaitHandle.WaitOne(timeoutWrapper.RemainingTime, false)) {
							return false;
						}
					}
					using (Socket socket = socketAccept.EndAccept(asyncResult)) {
						try {
							socket.Blocking = true;
							// The connecting peer's address becomes the server address.
							remoteEndpoint = socket.RemoteEndPoint as IPEndPoint;
							byte[] buffer = new byte[512];
							asyncResult = socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, null, null);
							if (!asyncResult.AsyncWaitHandle.WaitOne(timeoutWrapper.RemainingTime, false))
								return false;
							socket.EndReceive(asyncResult);
							NetworkMessage response = NetworkMessage.FromBinary(buffer, null);
							if (remoteEndpoint != null && response.Command == NetworkMessageCommand.Welcome && CheckMessage(response)) {
								_sessionKey = response.Data;
								_serverEp = new IPEndPoint(remoteEndpoint.Address, _limit.Port);
								return true;
							}
						}
						finally {
							CloseSocket(socket);
						}
					}
					}
					finally {
						CloseSocket(socketAccept);
					}
				}
			}
			}
			finally {
				// Runs on every exit, including exceptions, so any search that finds no server
				// raises Failure with NoServer.
				if (_serverEp == null) {
					OnFailure(new NetworkMessageEventArgs(NetworkMessageCommand.Locate, NetworkMessageResult.NoServer));
				}
			}
			return _serverEp != null;
		}

		#region Monitor server

		/// <summary>
		/// Forwards the error only to pending contexts whose request is in developer mode, holding
		/// SecureLicenseManager.SyncRoot while enumerating them.
		/// </summary>
		private void ReportError(string errorId, object referenceObject, Exception ex, ErrorSeverity severity, params object[] args) {
			lock (SecureLicenseManager.SyncRoot) {
				foreach (SecureLicenseContext context in _limit.License._pendingContexts) {
					if (context.RequestInfo.DeveloperMode)
						context.ReportError(errorId, referenceObject, ex, severity, args);
				}
			}
		}

		/// <summary>
		/// The signature travels in Checksum. It is cleared before re-serialising so that the
		/// signed bytes are the message without its signature, and it stays null on the message
		/// afterwards.
		/// </summary>
		static bool CheckMessage(NetworkMessage message) {
			byte[] checksum = message.Checksum;
			message.Checksum = null;
			using (RSACryptoServiceProvider rsa = GetRsaProvider()) {
				return VerifyHash(rsa, message.ToBinary(null), checksum);
			}
		}

		static bool VerifyHash(RSACryptoServiceProvider rsa, byte[] data, byte[] signature) {
			using (SHA1Managed sha1 = new SHA1Managed()) {
				byte[] hash = sha1.ComputeHash(data);
				// On OS major versions below 5 the hash algorithm is named by its OID instead of
				// by "SHA1".
				return rsa.VerifyHash(hash, System.Environment.OSVersion.Version.Major >= 5 ? "SHA1" : "1.3.14.3.2.26", signature);
			}
		}

		/// <summary>
		/// Locks the embedded image as 32bpp ARGB and reads a hidden stream from the low bits of
		/// its bytes. The first two hidden bytes give the modulus length as an Int16, and that many
		/// bytes follow as the modulus.
		/// </summary>
		static RSACryptoServiceProvider GetRsaProvider() {
			byte[] modData;
			using (MemoryStream imageStream = new MemoryStream(Images.BigError_png_, false)) {
				using (Bitmap image = Image.FromStream(imageStream) as Bitmap) {
					BitmapData bmpData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					byte[] data = new byte[bmpData.Stride * bmpData.Height];
					Marshal.Copy(bmpData.Scan0, data, 0, data.Length);
					byte[] dwm = new byte[2];
					int dx = ReadArray(dwm, data, 0);
					modData = new byte[BitConverter.ToInt16(dwm, 0)];
					dx = ReadArray(modData, data, dx);
					image.UnlockBits(bmpData);
				}
			}
			RSAParameters p = new RSAParameters();
			p.Modulus = modData;
			// Big-endian 65537, the usual RSA public exponent.
			p.Exponent = new byte[] { 1, 0, 1 };
			return GetProvider(p);
		}

		static RSACryptoServiceProvider GetProvider(RSAParameters p) {
			CspParameters csp = new CspParameters(/*PROV_RSA_FULL*/1, "Microsoft Enhanced Cryptographic Provider v1.0");
			try {
				// Only this first attempt may throw. The catch then tries the default provider,
				// the machine key store with the named provider, the machine store with the
				// default, and container "DLX_v3" in the user store and then the machine store.
				// The first that works is returned; otherwise E_RSADenied wraps the first error.
				return TryCsp(ref p, csp, true);
			}
			catch (Exception ex) {
				csp.ProviderName = null;
				RSACryptoServiceProvider rsa = TryCsp(ref p, csp, false);
				if (rsa != null)
					return rsa;
				csp.Flags = CspProviderFlags.UseMachineKeyStore;
				csp.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";
				rsa = TryCsp(ref p, csp, false);
				if (rsa != null)
					return rsa;
				csp.Flags = CspProviderFlags.UseMachineKeyStore;
				csp.ProviderName = null;
				rsa = TryCsp(ref p, csp, false);
				if (rsa != null)
					return rsa;
				csp.Flags = CspProviderFlags.NoFlags;
				csp.KeyContainerName = "DLX_v3";
				csp.ProviderName = null;
				rsa = TryCsp(ref p, csp, false);
				if (rsa != null)
					return rsa;
				csp.Flags = CspProviderFlags.UseMachineKeyStore;
				csp.KeyContainerName = "DLX_v3";
				rsa = TryCsp(ref p, csp, false);
				if (rsa != null)
					return rsa;

				throw new SecureLicenseException("E_RSADenied", ex);
			}
		}

		static RSACryptoServiceProvider TryCsp(ref RSAParameters p, CspParameters csp, bool throwOnError) {
			try {
				// 384 is only the size of the key first generated; ImportParameters replaces it
				// with the public key. Failing to turn off persistence is ignored.
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(384, csp);
				try {
					rsa.PersistKeyInCsp = false;
				}
				catch { }
				rsa.ImportParameters(p);
				return rsa;
			}
			catch {
				if (throwOnError)
					throw;
			}
			return null;
		}

		/// <summary>
		/// Builds one byte least significant bit first from the low bit of eight data bytes,
		/// skipping every index where dx % 4 == 3. From dx 0 it reads indices 0, 1, 2, 4, 5, 6, 8
		/// and 9, and leaves dx at 10.
		/// </summary>
		static byte ReadByte(byte[] data, ref int dx) {
			byte r = 0;
			for (int bx = 0; bx < 8; bx++) {
				if (dx % 4 == 3) {
					dx++;
				}
				r = (byte)(r | ((data[dx] & 1) << bx));
				dx++;
			}
			return r;
		}

		/// <summary>
		/// Returns the next unread index, so the modulus read continues right after the length
		/// bytes.
		/// </summary>
		static int ReadArray(byte[] hidden, byte[] data, int dx) {
			for (int i = 0; i < hidden.Length; ++i) {
				hidden[i] = ReadByte(data, ref dx);
			}
			return dx;
		}

		/// <summary>
		/// Search and RequestUse share one budget of CheckTimeout seconds. For example,
		/// CheckTimeout 10 gives 10000 ms for both steps together.
		/// </summary>
		public NetworkMessageResult ReconnectToServer() {
			_serverEp = null;
			TimeoutWrapper timeout = new TimeoutWrapper(_limit.CheckTimeout * 1000);
			if (FindNetworkServer(timeout.RemainingTime))
				return CheckAllowed(timeout.RemainingTime);
			return NetworkMessageResult.CommunicationError;
		}

		public NetworkMessageResult CheckAllowed(int timeout) {
			if (_disposed)
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			if (_serverEp == null)
				return ReturnResult(NetworkMessageCommand.RequestUse, NetworkMessageResult.NoServer);
			NetworkMessage rq = new NetworkMessage(NetworkMessageCommand.RequestUse);
			// The request carries the licence and limit ids, with the whole saved licence file as
			// Data.
			rq.Values["LicenseId"] = _limit.License.LicenseId;
			rq.Values["LimitId"] = _limit.LimitId;
			using (MemoryStream stream = new MemoryStream()) {
				_limit.License.LicenseFile.Save(stream, false);
				rq.Data = stream.ToArray();
			}
			NetworkMessage rs;
			return SendMessage(rq, timeout, out rs);
		}

		public NetworkMessageResult NotifyUse(int timeout) {
			if (_disposed)
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			NetworkMessage rq = new NetworkMessage(NetworkMessageCommand.InUse);
			NetworkMessage rs;
			return SendMessage(rq, timeout, out rs);
		}

		public NetworkMessageResult ReleaseUse(int timeout) {
			if (_disposed)
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			// Returns Failed without sending anything when the caller check fails.
			if (!Check.CalledByType(typeof(FloatingLimit)))
				return NetworkMessageResult.Failed;
			TimeoutWrapper timeLeft = new TimeoutWrapper(timeout);
			NetworkMessage rq = new NetworkMessage(NetworkMessageCommand.ReleaseUse);
			NetworkMessage rs;
			NetworkMessageResult r = SendMessage(rq, timeLeft.RemainingTime, out rs);
			if (r != NetworkMessageResult.Success)
				return r;
			// Release takes two steps that share one budget: the salt from the server's reply is
			// echoed back in ReleaseConfirm.
			NetworkMessage cfm = new NetworkMessage(NetworkMessageCommand.ReleaseConfirm);
			cfm.Values["ReflectSalt"] = rs.Values["ReflectSalt"];
			return SendMessage(cfm, timeLeft.RemainingTime, out rs);
		}

		/// <summary>
		/// Each message uses its own connection. The steps are: connect, stamp the salt and
		/// identifiers, send encrypted, read the length-framed reply, decrypt, check the salt, and
		/// map the reply command. Every non-success goes through ReturnResult, and any exception
		/// that escapes becomes CommunicationError.
		/// </summary>
		private NetworkMessageResult SendMessage(NetworkMessage message, int timeout, out NetworkMessage response) {
			if (_disposed)
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			Check.NotNull(message, "message");
			response = null;
			try {
				TimeoutWrapper timeLeft = new TimeoutWrapper(timeout);
				if (_serverEp == null) {
					return ReturnResult(message.Command, NetworkMessageResult.NoServer);
				}

				IAsyncResult asyncResult;
				Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				try {
					socket.Blocking = true;
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, 1);
					socket.DontFragment = false;
					try {
						asyncResult = socket.BeginConnect(_serverEp, null, null);
						if (!asyncResult.AsyncWaitHandle.WaitOne(timeLeft.RemainingTime, false))
							return ReturnResult(message.Command, NetworkMessageResult.NoServer);
						socket.EndConnect(asyncResult);
					} catch (SocketException ex) {
						ReportError("E_UnexpectedValidate", _limit, ex, ErrorSeverity.Low);
						return ReturnResult(message.Command, NetworkMessageResult.NoServer);
					}
					if (timeLeft.Expired) {
						return ReturnResult(message.Command, NetworkMessageResult.Timeout);
					}
					// A new salt is stamped on every send, so the heartbeat's reused message
					// object gets fresh values each time. An Allowed reply must echo this salt.
					message.Values["Salt"] = Guid.NewGuid().ToString();
					message.Values["IsolationKey"] = _limit.GetIsolationKey();
					message.Values["SerialNumber"] = _limit.License.SerialNumber;
					message.ProcessId = Process.GetCurrentProcess().Id.ToString();
					byte[] buffer = message.ToBinary(_sessionKey);
					asyncResult = socket.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, null, null);
					if (!asyncResult.AsyncWaitHandle.WaitOne(timeLeft.RemainingTime, false))
						return ReturnResult(message.Command, NetworkMessageResult.Timeout);
					if (socket.EndSend(asyncResult) != buffer.Length)
						return ReturnResult(message.Command, NetworkMessageResult.CommunicationError);
					if (timeLeft.Expired) {
						return ReturnResult(message.Command, NetworkMessageResult.Timeout);
					}
					try {
						byte[] blkData = new byte[4096];
						using (MemoryStream objData = new MemoryStream(4096)) {
							bool bFirst = true;
							int iLength = 4096;
							// iLength starts at 4096 only as a placeholder. After the first chunk
							// arrives it is replaced by the total length, read as a big-endian
							// Int32 at offset 2. For example, a first chunk of 120 bytes declaring
							// 120 ends the loop at once.
							while (objData.Length < iLength) {
								asyncResult = socket.BeginReceive(blkData, 0, blkData.Length, SocketFlags.None, null, null);
								if (!asyncResult.AsyncWaitHandle.WaitOne(timeLeft.RemainingTime, false))
									return ReturnResult(message.Command, NetworkMessageResult.Timeout);
								int cbBytes = socket.EndReceive(asyncResult);
								objData.Write(blkData, 0, cbBytes);
								if (bFirst) {
									bFirst = false;
									iLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(blkData, 2));
								}
							}
							objData.Position = 0;
							response = NetworkMessage.FromStream(objData, null);
						}
						CloseSocket(socket);
					} catch (Exception ex) {
						ReportError("E_UnexpectedValidate", _limit, ex, ErrorSeverity.Low);
						return ReturnResult(message.Command, NetworkMessageResult.CommunicationError);
					}
					// An unencrypted reply is accepted only as a Reconnect, which then still has
					// to pass the signature check.
					if (!response.IsEncrypted) {
						if (response.Command == NetworkMessageCommand.Reconnect) {
							return ReturnReconnect(message, response);
						}
						else {
							return ReturnResult(message.Command, NetworkMessageResult.EncryptionError);
						}
					}
					try {
						response = response.Decrypt(_sessionKey);
					} catch {
						if (response.Command == NetworkMessageCommand.Reconnect) {
							return ReturnReconnect(message, response);
						}
						else {
							return ReturnResult(message.Command, NetworkMessageResult.EncryptionError);
						}
					}
					// A salt that differs from the one sent is rejected. An Allowed reply must
					// also carry a salt at all.
					if (response.Values["Salt"] != null && response.Values["Salt"] != message.Values["Salt"]) {
						return ReturnResult(message.Command, NetworkMessageResult.EncryptionError);
					}
					switch (response.Command) {
						case NetworkMessageCommand.Allowed:
							if (response.Values["Salt"] == null)
								return ReturnResult(response.Command, NetworkMessageResult.CommunicationError);
							return NetworkMessageResult.Success;
						case NetworkMessageCommand.Reconnect:
							return ReturnReconnect(message, response);
						case NetworkMessageCommand.NotManaged:
							return ReturnResult(message.Command, NetworkMessageResult.EncryptionError);
						default:
							return ReturnResult(message.Command, NetworkMessageResult.Failed);
					}
				}
				finally {
					CloseSocket(socket);
				}
			} catch (Exception) {
				return ReturnResult(message.Command, NetworkMessageResult.CommunicationError);
			}
		}

		/// <summary>
		/// A Reconnect is obeyed only if its RSA signature verifies. It clears _serverEp so the
		/// next call searches again.
		/// </summary>
		private NetworkMessageResult ReturnReconnect(NetworkMessage message, NetworkMessage response) {
			if (!CheckMessage(response)) {
				return ReturnResult(message.Command, NetworkMessageResult.CommunicationError);
			}
			_serverEp = null;
			return ReturnResult(message.Command, NetworkMessageResult.Reconnect);
		}

		private NetworkMessageResult ReturnResult(NetworkMessageCommand command, NetworkMessageResult result) {
			OnFailure(new NetworkMessageEventArgs(command, result));
			return result;
		}

		/// <summary>
		/// Closes gracefully: shuts down sending (tolerating 10054, connection reset), drains data
		/// until the peer closes, then shuts down receiving and closes. Errors are reported rather
		/// than thrown.
		/// </summary>
		private void CloseSocket(Socket socket) {
			if (socket == null)
				return;
			try {
				if (socket.Connected) {
					try {
 						socket.Shutdown(SocketShutdown.Send);
					}
					catch (SocketException ex) {
						if (ex.ErrorCode != 10054)
							throw;
					}
					if (socket.Connected) {
						byte[] buffer = new byte[1024];
						while (socket.Receive(buffer) > 0);
					}
					socket.Shutdown(SocketShutdown.Receive);
				}
				socket.Close();
			}
			catch (Exception ex) {
				ReportError("E_UnexpectedValidate", _limit, ex, ErrorSeverity.Low);
			}
		}

		#endregion
		
		#region Heartbeat

		internal void Start() {
			if (_disposed)
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			Check.CalledByType(typeof(FloatingLimit));
			// The lock ensures that at most one heartbeat thread exists.
			lock (SecureLicenseManager.AsyncLock) {
				if (_heartbeatThread == null) {
					_heartbeatThread = new Thread(Heartbeat);
					_heartbeatThread.IsBackground = true;
					_heartbeatThread.Start();
					_stopEvent.Reset();
				}
			}
		}

		/// <summary>
		/// Waits one interval (RemoteUseTimeout seconds, at least 1000 ms) or until a stop is
		/// requested. Each round retries SendHeartbeat every second until it succeeds. If the
		/// round's budget runs out or the server is lost, delayed validation fails and the thread
		/// ends.
		/// </summary>
		void Heartbeat() {
			_stoppedEvent.Reset();
			int interval = Math.Max(1000, _limit.RemoteUseTimeout * 1000);
			while (true) {
				if (_stopEvent.WaitOne(interval, false))
					break;
				TimeoutWrapper timeout = new TimeoutWrapper(interval);
				NetworkMessage message = new NetworkMessage(NetworkMessageCommand.InUse);
				while (!timeout.Expired && !SendHeartbeat(message) && _serverEp != null) {
					Thread.Sleep(1000);
				}
				// The same check catches both the budget running out and the server being lost.
				if (timeout.Expired || _serverEp == null) {
					SecureLicenseManager.OnDelayedValidationFailed(null, new LicenseEventArgs(_limit.License));
					break;
				}
			}
			lock (SecureLicenseManager.AsyncLock) {
				_heartbeatThread = null;
			}
			_stoppedEvent.Set();
		}

		/// <summary>
		/// Success returns true. NoServer or Reconnect triggers one ReconnectToServer and a resend;
		/// a failed reconnect, or a second NoServer or Reconnect, returns false. Exceptions return
		/// false and are reported only in developer mode.
		/// </summary>
		private bool SendHeartbeat(NetworkMessage message) {
			NetworkMessage rs;
			try {
				bool retried = false;
				while (true) {
					NetworkMessageResult result = SendMessage(message, _limit.CheckTimeout * 1000, out rs);
					switch (result) {
						case NetworkMessageResult.Success:
							return true;
						case NetworkMessageResult.NoServer:
						case NetworkMessageResult.Reconnect:
							if (ReconnectToServer() != NetworkMessageResult.Success || retried)
								return false;
							retried = true;
							break;
						default:
							return false;
					}
				}
			} catch (Exception ex) {
				if (SecureLicenseContext.ResolveContext != null && _developerMode) {
					SecureLicenseContext.ResolveContext.ReportError("E_UnexpectedValidate", _limit, ex, ErrorSeverity.Low);
				}
			}
			return false;
		}

		/// <summary>
		/// Signals the loop to stop, waits up to timeout milliseconds for it to finish, and
		/// otherwise aborts the thread, ignoring any error from Abort.
		/// </summary>
		internal void Stop(int timeout) {
			if (_disposed)
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			if (_heartbeatThread != null) {
				_stopEvent.Set();
				if (_heartbeatThread != null && !_stoppedEvent.WaitOne(timeout, false)) {
					try {
						_heartbeatThread.Abort();
					}
					catch { }
				}
			}
		}
		
		#endregion
	}

	/// <summary>
	/// A timeout of -1 means no limit, which matches the infinite meaning of -1 in WaitOne, so
	/// RemainingTime can be passed straight to waits.
	/// </summary>
	internal sealed class TimeoutWrapper {
		DateTime _started;
		int _timeout;

		public TimeoutWrapper(int timeout) {
			_timeout = timeout;
			_started = DateTime.Now;
		}

		public bool Expired {
			get {
				// Expiry is only possible with a finite timeout, once the remaining time has
				// reached zero.
				return _timeout != -1 && this.RemainingTime == 0;
			}
		}

		public int RemainingTime {
			get {
				if (_timeout == -1)
					return -1;
				DateTime now = DateTime.Now;
				TimeSpan elapsed = now - _started;
				// For example, with a timeout of 5000 ms, 1200 ms elapsed leaves 3800, and 6000 ms
				// elapsed is clamped to 0.
				int remaining = _timeout - (int)elapsed.TotalMilliseconds;
				return remaining < 0 ? 0 : remaining;
			}
		}
	}
}
