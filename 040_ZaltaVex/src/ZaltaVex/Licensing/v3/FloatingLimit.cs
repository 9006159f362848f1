/*
 * Finds a floating-license server on the local network, checks its replies against an RSA public
 * key, and exchanges request, in-use and release messages with it over TCP. FindNetworkServer
 * first tries a server on this machine through the loopback port. Otherwise it sends a Locate
 * datagram by multicast and then by broadcast, and waits for the server to connect back to a local
 * listening socket. The signed Welcome reply supplies the session key that SendMessage uses for
 * every later exchange, and every non-success result raises Failure. A background heartbeat thread
 * keeps sending InUse, reconnects when told to, and reports delayed validation failure once the
 * server is lost. TimeoutWrapper carries one deadline across the several waits of each exchange.
 */
namespace ZaltaVex.Licensing.v3 {
	using System;
	using System.IO;
	using System.Security.Cryptography;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;
	using Microsoft.Win32;
	using System.Diagnostics;
	using System.Drawing;

	#region Monitor

	public sealed class FloatingLicenseMonitor : IDisposable {

		#region Fields

		private readonly FloatingLimit _limit;

		internal bool Silent;

		private Thread _heartbeatThread;

		/// <summary>
		/// Set by Stop to end the heartbeat loop early; Start resets it when it launches a new
		/// thread.
		/// </summary>
		private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
		/// <summary>
		/// Set by the heartbeat thread as its last step; Stop waits on it before falling back to
		/// Abort.
		/// </summary>
		private readonly ManualResetEvent _stoppedEvent = new ManualResetEvent(false);

		/// <summary>
		/// Null means no server is known. It is set only after a signed Welcome arrives, and it is
		/// cleared by a signed Reconnect or by ReconnectToServer.
		/// </summary>
		private IPEndPoint _serverEp = null;
		/// <summary>
		/// The Data of the accepted Welcome message, used as the key for ToBinary on outgoing
		/// messages and for Decrypt on replies.
		/// </summary>
		private byte[] _sessionKey = null;
		private readonly IPEndPoint _localEp;
		private readonly IPEndPoint _broadcastEp;
		private readonly IPEndPoint _multicastEp;
		internal bool _developerMode = false;

		private bool _disposed = false;

		#endregion

		#region Constructors

		public FloatingLicenseMonitor(FloatingLimit limit) {
			this._limit = limit;
			// Binds on all interfaces at the same port the server uses, so a bind that fails with
			// address-in-use shows that a server already holds the port on this machine.
			this._localEp = new IPEndPoint(IPAddress.Any, limit.Port);
			this._broadcastEp = new IPEndPoint(IPAddress.Broadcast, limit.Port);
			// A fixed multicast group on the license port, used for the first Locate ping.
			this._multicastEp = new IPEndPoint(new IPAddress(3772834016L), limit.Port);

		}

		#endregion

		#region Disposal

		/// <summary>
		/// Dispose method for the monitor.
		/// </summary>
		/// <param name="disposing">If true, Dispose is being called by the user. If false, Dispose is being called by the GC.</param>
		void Dispose(bool disposing) {
			// Only the explicit Dispose path does any work; the finalizer path leaves the wait
			// handles to their own finalization.
			if (disposing) {
				// dump any threads which may be running
				this.Stop(1000);

				_stopEvent.Close();
				_stoppedEvent.Close();

				_disposed = true;
			}
		}

		/// <summary>Disposes lock resources</summary>
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Dispose resources</summary>
		~FloatingLicenseMonitor() {
			Dispose(false);
		}

		#endregion

		public System.Net.IPAddress ServerAddress {
			get { return _serverEp == null ? null : _serverEp.Address; }
		}

		/// <summary>
		/// Attempts to open a socket connection with the FloatingLicenseServer.
		/// </summary>
		/// <param name="timeout">The timeout.</param>
		/// <returns></returns>
		public bool FindNetworkServer(int timeout) {
			if (_disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			// Returns false without searching when the caller check fails.
			if (!Check.CalledByType(typeof(FloatingLimit)) && !Check.CalledByThisType()) return false;
			// A server that is already known is reused, so a new search only happens after
			// _serverEp has been cleared, as ReconnectToServer does.
			if (_serverEp != null) return true;
			TimeoutWrapper timeoutWrapper = new TimeoutWrapper(timeout);
			IPEndPoint ep = null;
			IAsyncResult result = null;
			NetworkMessage locate = new NetworkMessage(NetworkMessageCommand.Locate);
			locate.Values["IsolationKey"] = this._limit.GetIsolationKey();
			// Serialized with a null key because no session key exists until the Welcome reply
			// arrives.
			byte[] data = locate.ToBinary(null);
			//this is messy, but it's the only way to avoid blocking for a timeout if the computer isn't connect to a local network

			_serverEp = null;
			try {
				using (Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
					udp.Blocking = true;
					using (Socket listen = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
						try {
							listen.Blocking = true;
							try {
								listen.Bind(_localEp);
								listen.Listen(1);
							} catch (SocketException e) {
								// Any bind error other than 10048 is reported and rethrown; 10048
								// switches to talking to the local server directly.
								if (e.ErrorCode != 10048) { // address already in use
									ReportError("E_UnexpectedValidate", this._limit, e, ErrorSeverity.Low);
									throw;
								}

								//If the port is already in use, this is running locally so we can probably connect to it
								using (Socket connect = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
									try {
										connect.Blocking = true;
										// Connects to the loopback address, sends Locate directly
										// and expects the Welcome on the same connection.
										connect.Connect(new IPEndPoint(IPAddress.Loopback, this._limit.Port));
										ep = connect.RemoteEndPoint as IPEndPoint;

										connect.Send(data);

										byte[] welcome = new byte[512];
										result = connect.BeginReceive(welcome, 0, welcome.Length, SocketFlags.None, null, null);
										// On timeout this returns false, and the outer finally
										// still raises Failure with NoServer because _serverEp is
										// still null.
										if (!result.AsyncWaitHandle.WaitOne(timeoutWrapper.RemainingTime, false))
											return false;
										connect.EndReceive(result);

										NetworkMessage welcomeMessage = NetworkMessage.FromBinary(welcome, null);
										this.CloseSocket(connect);

										// is it a nice user
										if (ep != null && welcomeMessage.Command == NetworkMessageCommand.Welcome && CheckMessage(welcomeMessage)) {
											this._sessionKey = welcomeMessage.Data;
											this._serverEp = new IPEndPoint(ep.Address, this._limit.Port);
											return true;
										}
										return false;

									} catch (Exception e2) {
										ReportError("E_UnexpectedValidate", this._limit, e2, ErrorSeverity.Low);
										SocketException se = e2 as SocketException;
										if (se == null) throw;

										// These network errors are swallowed so that execution
										// continues into the multicast and broadcast search; any
										// other error is rethrown.
										switch (se.ErrorCode) {
											case 10051: // Connection failure
											case 10054: // forcibly closed
											case 10060: // timeout
											case 10061: // refused
											case 10065: // no route
												break;
											default:
												throw;
										}

									}
								}

							}

							// A TTL of 1 keeps the multicast ping on the local subnet, and the
							// Broadcast option is required before SendTo can use the broadcast
							// address.
							udp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
							udp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
							udp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

							// try a multicast ping
							udp.SendTo(data, _multicastEp);
							if (timeoutWrapper.Expired) return false;
							// The server answers a ping by connecting to the listening socket, not
							// by sending a datagram back.
							result = listen.BeginAccept(null, null);
							if (!result.AsyncWaitHandle.WaitOne(timeoutWrapper.RemainingTime, false)) {
								if (timeoutWrapper.Expired) return false;
								// If the multicast wait ends before the deadline has passed, the
								// broadcast attempt gets a fresh full timeout.
								timeoutWrapper = new TimeoutWrapper(timeout);
								// try a broadcast ping
								udp.SendTo(data, _broadcastEp);
								result = listen.BeginAccept(null, null);
								if (!result.AsyncWaitHandle.WaitOne(timeoutWrapper.RemainingTime, false))
									return false;
							}


							// result belongs to whichever accept finished, either the multicast
							// one or the broadcast one.
							using (Socket socket = listen.EndAccept(result)) {
								try {
									socket.Blocking = true;
									ep = socket.RemoteEndPoint as IPEndPoint;

									byte[] welcome = new byte[512];
									result = socket.BeginReceive(welcome, 0, welcome.Length, SocketFlags.None, null, null);
									if (!result.AsyncWaitHandle.WaitOne(timeoutWrapper.RemainingTime, false))
										return false;
									socket.EndReceive(result);

									// The Welcome is read into a fixed 512-byte buffer and parsed
									// with a null key, just like the loopback path.
									NetworkMessage welcomeMessage = NetworkMessage.FromBinary(welcome, null);
									// is it a nice user
									if (ep != null && welcomeMessage.Command == NetworkMessageCommand.Welcome && CheckMessage(welcomeMessage)) {
										this._sessionKey = welcomeMessage.Data;
										this._serverEp = new IPEndPoint(ep.Address, this._limit.Port);
										return true;
									} else {
										return false;
									}
								} finally {
									this.CloseSocket(socket);
								}
							}

						} finally {
							this.CloseSocket(listen);
						}
					}
				}
			} finally {
				// Runs on every exit, including exceptions, so a failed search always raises
				// Failure with Locate and NoServer.
				if (this._serverEp == null) {
					this.OnFailure(new NetworkMessageEventArgs(NetworkMessageCommand.Locate, NetworkMessageResult.NoServer));
				}
			}

			
		}

		/// <summary>
		/// Forwards errors only to pending contexts in developer mode, and locks SyncRoot while it
		/// walks the shared pending-context list.
		/// </summary>
		private void ReportError(string errorId, object referenceObject, Exception ex, ErrorSeverity severity, params object[] args) {
			lock (SecureLicenseManager.SyncRoot) {
				foreach (SecureLicenseContext context in this._limit.License._pendingContexts) {
					if (context.RequestInfo.DeveloperMode)
						context.ReportError(errorId, referenceObject, ex, severity, args);
				}
			}

		}

		/// <summary>
		/// The signature travels in Checksum, which is cleared before reserialization so that the
		/// hash covers the message without its signature. The message is left with a null Checksum
		/// afterwards.
		/// </summary>
		private static bool CheckMessage(NetworkMessage message) {
			byte[] signature = message.Checksum;
			message.Checksum = null;
			using (RSACryptoServiceProvider rsa = GetRsaProvider()) {
				return VerifyHash(rsa, message.ToBinary(null), signature);
			}
		}

		private static bool VerifyHash(RSACryptoServiceProvider rsa, byte[] data, byte[] signature) {
			using (SHA1Managed sha = new SHA1Managed()) {
				byte[] hash = sha.ComputeHash(data);
				// On OS major versions below 5, the dotted identifier for SHA-1 is passed instead
				// of the name.
				return rsa.VerifyHash(hash, Environment.OSVersion.Version.Major < 5 ? "1.3.14.3.2.26" : "SHA1", signature);
			}
		}

		/// <summary>Reads the RSA public key hidden in an embedded image</summary>
		/// <returns>The RSA provider holding the public key</returns>
		private static RSACryptoServiceProvider GetRsaProvider() {
			// The public key modulus is stored in the low bits of an embedded image's pixel bytes.
			using (System.IO.MemoryStream stream = new MemoryStream(Images.BigError_png_, false)) {
				using (Bitmap image = System.Drawing.Image.FromStream(stream) as Bitmap) {
					// Locking as 32bpp ARGB gives exactly four bytes per pixel, which is the
					// layout ReadByte's skip rule assumes.
					System.Drawing.Imaging.BitmapData imageData = image.LockBits(new System.Drawing.Rectangle(0, 0, image.Width, image.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

					byte[] orig = new byte[imageData.Stride * imageData.Height];
					// we need the raw values
					System.Runtime.InteropServices.Marshal.Copy(imageData.Scan0, orig, 0, orig.Length);

					int dx = 0;
					byte[] buff2 = new byte[2];
					// The first two decoded bytes give the modulus length as a 16-bit integer, and
					// ReadArray returns the index where the modulus bits start.
					dx = ReadArray(buff2, orig, dx);

					byte[] hidden = new byte[BitConverter.ToInt16(buff2, 0)];
					ReadArray(hidden, orig, dx);

					image.UnlockBits(imageData);

					// The exponent bytes 1, 0, 1 are the common public exponent 65537.
					return GetProvider(new RSAParameters() { Modulus = hidden, Exponent = new byte[] { 1, 0, 1 } });
				}
			}

		}

		/// <summary>Get an RSA provider. If it can't be done with machine store, try user store and other key containers.</summary>
		private static RSACryptoServiceProvider GetProvider(RSAParameters p) {
			System.Security.Cryptography.CspParameters csp = new System.Security.Cryptography.CspParameters(1, "Microsoft Enhanced Cryptographic Provider v1.0", null);
			try {
				// Only this first attempt throws, so its exception is kept as the inner cause if
				// every fallback below also returns null.
				return TryCsp(ref p, csp, true);
			} catch (Exception e) {
				// no key available
				//try user key store
				csp.ProviderName = null;
				RSACryptoServiceProvider rsa = TryCsp(ref p, csp, false);
				if (rsa != null) return rsa;

				//then user key store & specialname
				csp.Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore;
				csp.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";
				rsa = TryCsp(ref p, csp, false);
				if (rsa != null) return rsa;

				//then machinekeystore
				csp.Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore;
				csp.ProviderName = null;
				rsa = TryCsp(ref p, csp, false);
				if (rsa != null) return rsa;

				// if we can't use the default key store, work like a software provider
				csp.Flags = System.Security.Cryptography.CspProviderFlags.NoFlags;
				// The last two attempts use a named key container, first in the user store and
				// then in the machine store.
				csp.KeyContainerName = "DLX_v3";
				csp.ProviderName = null;
				rsa = TryCsp(ref p, csp, false);
				if (rsa != null) return rsa;

				csp.Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore;
				csp.KeyContainerName = "DLX_v3";
				rsa = TryCsp(ref p, csp, false);
				if (rsa != null) return rsa;

				throw new SecureLicenseException("E_RSADenied", e);
			}
		}

		private static RSACryptoServiceProvider TryCsp(ref RSAParameters p, System.Security.Cryptography.CspParameters csp, bool throwOnError) {
			try {
				RSACryptoServiceProvider rsa;
				// The 384-bit size only matters for construction; ImportParameters then replaces
				// the key with the imported modulus.
				rsa = rsa = new System.Security.Cryptography.RSACryptoServiceProvider(384, csp);
				try {
					// The imported key is not persisted in the container. The setter is wrapped
					// because some providers throw on it.
					rsa.PersistKeyInCsp = false;
				} catch { }
				rsa.ImportParameters(p);
				return rsa;
			} catch {
				if (throwOnError) throw;
			}
			return null;
		}

		/// <summary>
		/// Builds one byte least-significant bit first from the low bit of eight raw bytes,
		/// skipping every index where dx % 4 == 3. Starting at dx = 0, it reads indices 0, 1, 2, 4,
		/// 5, 6, 8 and 9 and leaves dx at 10.
		/// </summary>
		private static byte ReadByte(byte[] data, ref int dx) {
			byte val = 0;
			for (int bit = 0; bit < 8; bit++) {
				if (dx % 4 == 3) dx++;
				val |= (byte)((data[dx] & 1) << bit);
				dx++;
			}
			return val;
		}

		/// <summary>
		/// Fills the array one byte at a time and returns the next raw index, so the length read
		/// and the modulus read can be chained.
		/// </summary>
		private static int ReadArray(byte[] hidden, byte[] data, int dx) {
			for (int x = 0; x < hidden.Length; x++) {
				hidden[x] = ReadByte(data, ref dx);
			}
			return dx;
		}

		/// <summary>
		/// The search and the follow-up request share one budget of CheckTimeout seconds. For
		/// example, with CheckTimeout 10 and a search that takes 3000 ms, CheckAllowed gets about
		/// 7000 ms.
		/// </summary>
		public NetworkMessageResult ReconnectToServer() {
			_serverEp = null;
			// wait for the callback to set the connection
			TimeoutWrapper timeout = new TimeoutWrapper(_limit.CheckTimeout * 1000);
			if (!this.FindNetworkServer(timeout.RemainingTime))
				return NetworkMessageResult.CommunicationError;

			return this.CheckAllowed(timeout.RemainingTime);

		}

		/// <summary>
		/// Sends an Allowed message to the FloatingLicenseServer, which returns Success, Refused, Retry, Failed, Error, or CommError 
		/// </summary>
		/// <param name="timeout">The timeout.</param>
		/// <returns></returns>
		public NetworkMessageResult CheckAllowed(int timeout) {
			if (_disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");

			// Without a known server this raises Failure and returns NoServer.
			if (_serverEp == null)
				return ReturnResult(NetworkMessageCommand.RequestUse, NetworkMessageResult.NoServer);

			NetworkMessage message = new NetworkMessage(NetworkMessageCommand.RequestUse);
			message.Values["LicenseId"] = _limit.License.LicenseId;
			message.Values["LimitId"] = _limit.LimitId;

			// doesn't have a reference to the limit DataAssets - just send the whole file
			using (MemoryStream stream = new MemoryStream()) {
				// The whole saved license file goes in Data, together with the license and limit
				// ids.
				_limit.License.LicenseFile.Save(stream, false);
				message.Data = stream.ToArray();
			}
			NetworkMessage response;

			return SendMessage(message, timeout, out response);
		}

		/// <summary>
		/// Sends an InUse message to the FloatingLicenseServer, which returns Success, Failed, Error, or CommError 
		/// </summary>
		/// <param name="timeout">The timeout.</param>
		/// <returns></returns>
		public NetworkMessageResult NotifyUse(int timeout) {
			if (_disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");

			NetworkMessage message = new NetworkMessage(NetworkMessageCommand.InUse);
			NetworkMessage response;

			return SendMessage(message, timeout, out response);
		}

		/// <summary>
		/// Sends a ReleaseUse message to the FloatingLicenseServer, which returns Success, Failed, Error, or CommError.
		/// It will also round-trip to get a confirmation.
		/// </summary>
		/// <param name="timeout">The timeout.</param>
		/// <returns></returns>
		public NetworkMessageResult ReleaseUse(int timeout) {
			if (_disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");

			// Returns Failed when the caller check fails.
			if (!Check.CalledByType(typeof(FloatingLimit))) return NetworkMessageResult.Failed;

			TimeoutWrapper timeoutWrapper = new TimeoutWrapper(timeout);

			NetworkMessage releaseUse = new NetworkMessage(NetworkMessageCommand.ReleaseUse);
			NetworkMessage reflectUse;
			// The first round trip must come back as Allowed, the only reply SendMessage treats as
			// Success; its ReflectSalt is then echoed in ReleaseConfirm under the same deadline.
			NetworkMessageResult result = SendMessage(releaseUse, timeoutWrapper.RemainingTime, out reflectUse);
			if (result != NetworkMessageResult.Success) return result;

			NetworkMessage releaseConfirm = new NetworkMessage(NetworkMessageCommand.ReleaseConfirm);
			releaseConfirm.Values["ReflectSalt"] = reflectUse.Values["ReflectSalt"];
			return SendMessage(releaseConfirm, timeoutWrapper.RemainingTime, out reflectUse);
		}

		/// <summary>
		/// This does most of the heavy lifting - connects to the server and sends the message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="timeout">The timeout.</param>
		/// <param name="response">The resulting response through an out param, or null if the request cannot be met.</param>
		/// <returns>Success, Denied, Error, CommunicationError, NoServer</returns>
		private NetworkMessageResult SendMessage(NetworkMessage message, int timeout, out NetworkMessage response) {
			if (_disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");

			Check.NotNull(message, "message");
			response = null;
			try {
				// Every wait below uses this one deadline, so a slow connect leaves less time for
				// the send and the reply.
				TimeoutWrapper timeoutWrapper = new TimeoutWrapper(timeout);

				if (_serverEp == null)
					return ReturnResult(message.Command, NetworkMessageResult.NoServer);

				IAsyncResult result;
				Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				try {
					socket.Blocking = true;
					// since we're using a dialog that takes a moment to come up, let the tiemouts be even and the socket timeout is a fall-back to something really weird
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, 1);
					socket.DontFragment = false;
					try {
						// Waits for the connection with the deadline. A timeout or a connect
						// SocketException gives NoServer, not CommunicationError.
						result = socket.BeginConnect(_serverEp, null, null);
						if (!result.AsyncWaitHandle.WaitOne(timeoutWrapper.RemainingTime, false))
							return this.ReturnResult(message.Command, NetworkMessageResult.NoServer);

						socket.EndConnect(result);
					} catch (SocketException e) {
						ReportError("E_UnexpectedValidate", this._limit, e, ErrorSeverity.Low);
						return this.ReturnResult(message.Command, NetworkMessageResult.NoServer);
					}

					// this should never happen, but leave it in here in case we change something later
					if (timeoutWrapper.Expired) return this.ReturnResult(message.Command, NetworkMessageResult.Timeout);

					// A fresh Salt is written on every call, so a message object reused by the
					// heartbeat gets a new salt each time. The reply must echo it.
					message.Values["Salt"] = Guid.NewGuid().ToString();
					message.Values["IsolationKey"] = this._limit.GetIsolationKey();
					message.Values["SerialNumber"] = this._limit.License.SerialNumber;
					message.ProcessId = Process.GetCurrentProcess().Id.ToString();

					// Encrypted with the session key from the Welcome, so a successful
					// FindNetworkServer must come first.
					byte[] dataToSend = message.ToBinary(this._sessionKey);

	
					result = socket.BeginSend(dataToSend, 0, dataToSend.Length, SocketFlags.None, null, null);
					if (!result.AsyncWaitHandle.WaitOne(timeoutWrapper.RemainingTime, false))
						return this.ReturnResult(message.Command, NetworkMessageResult.Timeout);
					// jump out if we timed out
					if (socket.EndSend(result) != dataToSend.Length) return this.ReturnResult(message.Command, NetworkMessageResult.CommunicationError);
					if (timeoutWrapper.Expired) return this.ReturnResult(message.Command, NetworkMessageResult.Timeout);

					try {
						byte[] data = new byte[4096];

						using (MemoryStream stream = new MemoryStream(4096)) {
							bool first = true;
							int length = 4096;
							// The expected length starts at 4096 and is replaced after the first
							// chunk by the big-endian Int32 at byte offset 2 of the reply. For
							// example, if those four bytes are 00 00 01 2C, reading stops once 300
							// bytes are buffered.
							while (stream.Length < length) {
								result = socket.BeginReceive(data, 0, data.Length, SocketFlags.None, null, null);
								if (!result.AsyncWaitHandle.WaitOne(timeoutWrapper.RemainingTime, false))
									return this.ReturnResult(message.Command, NetworkMessageResult.Timeout);

								int dataLength = socket.EndReceive(result);
								stream.Write(data, 0, dataLength);
								if (first) {
									first = false;
									length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, 2));
								}
							}
							stream.Position = 0;
							// Parsed with a null key; decryption happens separately below so that
							// an unencrypted reply can be inspected first.
							response = NetworkMessage.FromStream(stream, null);
							this.CloseSocket(socket);
						}

					} catch (Exception e) {
						this.ReportError("E_UnexpectedValidate", this._limit, e, ErrorSeverity.Low);
						return this.ReturnResult(message.Command, NetworkMessageResult.CommunicationError);
					}


					// make sure this is encrypted with our key
					if (!response.IsEncrypted) {
						if (response.Command == NetworkMessageCommand.Reconnect)
							return this.ReturnReconnect(message, response);
						return this.ReturnResult(message.Command, NetworkMessageResult.EncryptionError);
					}
					try {
						response = response.Decrypt(_sessionKey);
					} catch {
						if (response.Command == NetworkMessageCommand.Reconnect)
							return this.ReturnReconnect(message, response);
						return this.ReturnResult(message.Command, NetworkMessageResult.EncryptionError);
					}

					// check the salt, if there is a salt
					if (response.Values["Salt"] != null && response.Values["Salt"] != message.Values["Salt"])
						return this.ReturnResult(message.Command, NetworkMessageResult.EncryptionError);

					switch (response.Command) {
						case NetworkMessageCommand.Allowed:
							// Allowed is the only success, and it also requires the salt to be
							// present.
							return response.Values["Salt"] == null ? this.ReturnResult(response.Command, NetworkMessageResult.CommunicationError) : NetworkMessageResult.Success;
						case NetworkMessageCommand.Reconnect:
							return this.ReturnReconnect(message, response);
						case NetworkMessageCommand.NotManaged:
							// this will never happen because we already encrypted and decrypted the message - exception would be from the above
							return this.ReturnResult(message.Command, NetworkMessageResult.EncryptionError);
						default:
							// we recognized your key, but never use an unknown response!
							return this.ReturnResult(message.Command, NetworkMessageResult.Failed);
					}
				} finally {
					this.CloseSocket(socket);
				}
			} catch (Exception) {
				return this.ReturnResult(message.Command, NetworkMessageResult.CommunicationError);
			}
		}

		/// <summary>
		/// Only a signed Reconnect clears the server endpoint, which makes the next exchange run a
		/// new search.
		/// </summary>
		private NetworkMessageResult ReturnReconnect(NetworkMessage message, NetworkMessage response) {
			// verify with public key regardless of whether we have a valid response
			if (!CheckMessage(response))
				return ReturnResult(message.Command, NetworkMessageResult.CommunicationError);

			this._serverEp = null;
			return this.ReturnResult(message.Command, NetworkMessageResult.Reconnect);
		}

		/// <summary>
		/// Every non-success path returns through here, so Failure fires once for each failed
		/// exchange.
		/// </summary>
		private NetworkMessageResult ReturnResult(NetworkMessageCommand command, NetworkMessageResult result) {
			this.OnFailure(new NetworkMessageEventArgs(command, result));
			return result;
		}

		/// <summary>
		/// Half-closes the send side, drains incoming data until the peer closes, then closes the
		/// socket. Error 10054 on shutdown is tolerated, and other errors are reported rather than
		/// thrown.
		/// </summary>
		private void CloseSocket(System.Net.Sockets.Socket socket) {
			if (socket == null) return;
			try {
				if (socket.Connected) {
					try {
						socket.Shutdown(System.Net.Sockets.SocketShutdown.Send);
					} catch (SocketException e) {
						// this is sometimes a benign warning, so only pass on otherwise
						if (e.ErrorCode != 10054) throw;
					}
					// drop anything pending
					if (socket.Connected) {
						byte[] killData = new byte[1024];
						while (socket.Receive(killData) > 0) { }
					}

					socket.Shutdown(System.Net.Sockets.SocketShutdown.Receive);
				}
				socket.Close();
			} catch (Exception e) {
				this.ReportError("E_UnexpectedValidate", this._limit, e, ErrorSeverity.Low);
			}
		}

		#region HeartBeat
		/// <summary>Starta the heartbeat thread</summary>
		internal void Start() {
			if (_disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			Check.CalledByType(typeof(FloatingLimit));

			// Under AsyncLock, a thread is created only when none is running; Heartbeat clears the
			// field under the same lock when it exits.
			lock (SecureLicenseManager.AsyncLock) {
				if (_heartbeatThread == null) {
					// start the beat going
					_heartbeatThread = new Thread(new ThreadStart(Heartbeat));
					_heartbeatThread.IsBackground = true;
					_heartbeatThread.Start();
					_stopEvent.Reset();
				}
			}

		}

		/// <summary>Heartbeat loop</summary>
		private void Heartbeat() {
			_stoppedEvent.Reset();

			// Both the beat interval and the retry window after each beat are derived from
			// RemoteUseTimeout, with a minimum of one second. For example, 30 gives 30000 ms, and
			// 0 gives 1000 ms.
			int sleep = Math.Max(1000, _limit.RemoteUseTimeout * 1000);
			bool stopped = false;
			TimeoutWrapper timeoutWrapper;
			do {

				// wait until the right time
				if (_stopEvent.WaitOne(sleep, false)) {
					stopped = true;
					break;
				}

				timeoutWrapper = new TimeoutWrapper(sleep);

				// if there's no connection, bail out without sending a message
				// doesn't matter if we don't reconnect immediately - we'll catch it on the next hearbeat
				NetworkMessage InUse = new NetworkMessage(NetworkMessageCommand.InUse);

				// Retries once a second until a send succeeds, the retry window runs out, or the
				// server endpoint has been cleared.
				while (!timeoutWrapper.Expired && !SendHeartbeat(InUse) && _serverEp != null) {
					Thread.Sleep(1000);
				}
			} while (!timeoutWrapper.Expired && _serverEp != null);

			// trip the event
			if (!stopped)
				SecureLicenseManager.OnDelayedValidationFailed(null, new LicenseEventArgs(_limit.License, null, null));

			lock (SecureLicenseManager.AsyncLock) {
				// Clearing the field lets a later Start create a new thread.
				_heartbeatThread = null;
			}
			_stoppedEvent.Set();
		}

		/// <summary>Sends a message and report failures. Returns true if the server accepted the message.</summary>
		private bool SendHeartbeat(NetworkMessage message) {
			try {
				NetworkMessage response;
				bool tried = false;
				while (true) {
					// NoServer or Reconnect triggers ReconnectToServer, which also repeats the
					// Allowed request, and the message is resent at most once after a successful
					// reconnect.
					switch (SendMessage(message, this._limit.CheckTimeout * 1000, out response)) {
						case NetworkMessageResult.Success:
							return true;
						case NetworkMessageResult.NoServer:
						case NetworkMessageResult.Reconnect:
							// if we're not able to reconnect or we've already tried via a timeout, return;
							if (this.ReconnectToServer() != NetworkMessageResult.Success || tried) return false;
							// otherwise, loop around and try it again now that we've reconnected
							tried = true;
							break;
						default:
							return false;
					}
				}
			} catch (Exception ex) {
				// Exceptions end the beat as a failure and are reported only in developer mode
				// when a resolve context exists.
				if (this._developerMode && SecureLicenseContext.ResolveContext != null) {
					SecureLicenseContext.ResolveContext.ReportError("E_UnexpectedValidate", this._limit, ex, ErrorSeverity.Low);
				}
				return false;
			}
		}

		/// <summary>
		/// Signals the heartbeat, waits up to timeout milliseconds for it to confirm, and then
		/// aborts the thread.
		/// </summary>
		internal void Stop(int timeout) {
			if (_disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");

			if (_heartbeatThread != null) {
				_stopEvent.Set();
				if (_heartbeatThread != null && !_stoppedEvent.WaitOne(timeout, false)) {
					try {
						_heartbeatThread.Abort();
					} catch { }
				}
			}
		}
		#endregion

		/// <summary>Raised when there's a network failure</summary>
		public event NetworkMessageEventHandler Failure;

		private void OnFailure(NetworkMessageEventArgs e) {
			// Raised on the calling thread, which may be the heartbeat thread.
			if (this.Failure != null) this.Failure(this, e);
		}

	}
	#endregion

	/// <summary>
	/// A deadline measured from construction. A timeout of -1 means no limit, matching the infinite
	/// value WaitOne accepts, so RemainingTime then returns -1 and Expired stays false.
	/// </summary>
	public sealed class TimeoutWrapper {
		DateTime _started;
		int _timeout;

		public TimeoutWrapper(int timeout) {
			this._timeout = timeout;
			this._started = DateTime.Now;
		}

		public bool Expired {
			get { return this._timeout != -1 && this.RemainingTime == 0; }
		}

		public int RemainingTime {
			get {
				if (this._timeout == -1) return -1;
				TimeSpan elapsed = DateTime.Now - this._started;
				// Clamped at zero. For example, with a timeout of 5000, 1200 ms after construction
				// gives 3800, and after 6000 ms it gives 0, so Expired is true.
				int remain = this._timeout - (int)elapsed.TotalMilliseconds;
				return remain < 0 ? 0 : remain;
			}
		}
	}
}
