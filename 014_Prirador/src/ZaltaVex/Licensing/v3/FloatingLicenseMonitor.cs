/*
 * Runs the client side of a floating license: it finds a license server, asks it for a use, keeps
 * reporting that use from a background thread, and releases it. TryLocateServer first tries the
 * limit's port on loopback, otherwise sends a locate datagram by multicast and then broadcast, and
 * waits for a server to connect back with a signed Welcome whose Data becomes the session key.
 * Each later request in SendMessage opens its own TCP connection to the found endpoint, is
 * encrypted with that key, and must get back its own salt. A null serverEndPoint means the server
 * must be located again. Every unsuccessful outcome also raises the Failure event.
 */
namespace ZaltaVex.Licensing.v3 {
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Diagnostics;
	using System.Security;
	using System.Threading;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Security.Cryptography;
	using System.Runtime.InteropServices;

	internal sealed class FloatingLicenseMonitor : IDisposable {
		// Fields
		private readonly FloatingLimit limit;
		/// <summary>
		/// Set by Start and cleared by MonitorLoop under LicenseEvents.MonitorSyncRoot when the
		/// loop exits, so a non-null value means a loop is running.
		/// </summary>
		private Thread monitorThread;
		/// <summary>
		/// Stop sets stopEvent to end MonitorLoop's wait, and the loop sets stoppedEvent as its
		/// last step so Stop can wait for it to finish.
		/// </summary>
		private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
		private readonly ManualResetEvent stoppedEvent = new ManualResetEvent(false);
		/// <summary>
		/// Only TryLocateServer sets this, after a verified Welcome; Validate and HandleReconnect
		/// clear it to force a new search.
		/// </summary>
		private IPEndPoint serverEndPoint;
		/// <summary>
		/// Taken from the Welcome message's Data and used to encrypt every request and decrypt
		/// every reply in SendMessage.
		/// </summary>
		private byte[] sessionKey;
		private bool disposed;

		// Events
		public event FailureHandler Failure;

		// Methods
		public FloatingLicenseMonitor(FloatingLimit floatingLimit) {
			this.limit = floatingLimit;
			// All three endpoints use the limit's port. Servers answering a locate request connect
			// back to this listening endpoint.
			this.listenEndPoint = new IPEndPoint(IPAddress.Any, floatingLimit.Port);
			this.broadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, floatingLimit.Port);
			this.multicastEndPoint = new IPEndPoint(new IPAddress(3772834016), floatingLimit.Port);
		}

		private void Dispose(bool disposing) {
			// The finalizer path does nothing. Explicit disposal stops the monitor thread, waiting
			// up to 1000 ms, before setting disposed, because Stop throws once disposed is true.
			if (disposing && !this.disposed) {
				this.Stop(0x3e8);
				this.stopEvent.Close();
				this.stoppedEvent.Close();
				this.disposed = true;
			}
		}

		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		~FloatingLicenseMonitor() {
			this.Dispose(false);
		}

		public IPAddress ServerAddress {
			get {
				if (this.serverEndPoint != null) {
					return this.serverEndPoint.Address;
				}
				return null;
			}
		}

		public bool TryLocateServer(int timeout) {
			if (this.disposed) {
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			}
			// If both caller checks fail, the method returns false with no network traffic and no
			// Failure event.
			if (!SecurityGuard.IsCallerAssignableTo(typeof(FloatingLimit)) && !SecurityGuard.IsCallerOfDeclaringType()) {
				return false;
			}
			// An endpoint that is already found is reused without a new search.
			if (this.serverEndPoint != null) {
				return true;
			}
			// A single timer covers the whole search, so each wait below gets only what is left of
			// the timeout.
			CountdownTimer timer = new CountdownTimer(timeout);
			IPEndPoint point = null;
			IAsyncResult res = null;
			NetworkMessage msg = new NetworkMessage(NetworkMessageCommand.Locate);
			msg.Values["IsolationKey"] = this.limit.GetIsolationKey();
			// The request is serialized without a key because no session key exists yet.
			byte[] buffer = msg.ToBytes(null);
			this.serverEndPoint = null;
			try {
				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
					socket.Blocking = true;
					using (Socket socket2 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
						try {
							socket2.Blocking = true;
							try {
								socket2.Bind(this.listenEndPoint);
								socket2.Listen(1);
							} catch (SocketException bindException) {
								// Only error code 10048 leads to the loopback attempt. Any other
								// bind error is reported and rethrown, and the finally block then
								// raises ServerNotFound.
								if (bindException.ErrorCode != 10048) {
									this.ReportError("E_UnexpectedValidate", this.limit, bindException, ErrorSeverity.Low, new object[0]);
									throw;
								}
								using (Socket socket3 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
									try {
										socket3.Blocking = true;
										socket3.Connect(new IPEndPoint(IPAddress.Loopback, this.limit.Port));
										point = socket3.RemoteEndPoint as IPEndPoint;
										socket3.Send(buffer);
										byte[] reply = new byte[0x200];
										res = socket3.BeginReceive(reply, 0, reply.Length, SocketFlags.None, null, null);
										// An unanswered receive returns false. The finally block
										// still raises ServerNotFound because serverEndPoint is
										// still null.
										if (!res.AsyncWaitHandle.WaitOne(timer.RemainingMs, false)) {
											return false;
										}
										socket3.EndReceive(res);
										NetworkMessage response = NetworkMessage.FromBytes(reply, null);
										this.CloseSocket(socket3);
										// The reply is accepted only if it is a Welcome that
										// passes VerifySignature. The endpoint then combines the
										// connected address with the limit's port.
										if (((point != null) && (response.Command == NetworkMessageCommand.Welcome)) && VerifySignature(response)) {
											this.sessionKey = response.Data;
											this.serverEndPoint = new IPEndPoint(point.Address, this.limit.Port);
											return true;
										}
										return false;
									} catch (Exception ex) {
										this.ReportError("E_UnexpectedValidate", this.limit, ex, ErrorSeverity.Low, new object[0]);
										// The error is always reported. Only the five listed
										// socket codes fall out of the catch and continue to the
										// network search below. Any other error is rethrown.
										SocketException socketException = ex as SocketException;
										if (socketException == null) {
											throw;
										}
										switch (socketException.ErrorCode) {
											case 10051:
											case 10054:
											case 10060:
											case 10061:
											case 10065:
												break;
											default:
												throw;
										}
									}
								}
							}
							// Control reaches this point when binding succeeded, or when the
							// loopback attempt ended in one of the listed socket errors.
							socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
							// A time-to-live of 1 keeps the multicast datagram from passing beyond
							// the first router.
							socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
							socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
							socket.SendTo(buffer, this.multicastEndPoint);
							if (timer.IsExpired) {
								return false;
							}
							// A server answers by opening a TCP connection to the listening
							// socket, not by replying to the datagram.
							res = socket2.BeginAccept(null, null);
							if (!res.AsyncWaitHandle.WaitOne(timer.RemainingMs, false)) {
								if (timer.IsExpired) {
									return false;
								}
								// If the accept wait ends but the timer has not expired, the timer
								// restarts with the full timeout and the request is broadcast.
								// This second round can therefore take a whole timeout again.
								timer = new CountdownTimer(timeout);
								socket.SendTo(buffer, this.broadcastEndPoint);
								res = socket2.BeginAccept(null, null);
								if (!res.AsyncWaitHandle.WaitOne(timer.RemainingMs, false)) {
									return false;
								}
							}
							using (Socket socket4 = socket2.EndAccept(res)) {
								try {
									socket4.Blocking = true;
									// The server address comes from the accepted connection, while
									// the stored port is always the limit's port.
									point = socket4.RemoteEndPoint as IPEndPoint;
									byte[] received = new byte[0x200];
									// Only a single receive of at most 512 bytes is parsed as the
									// Welcome message.
									res = socket4.BeginReceive(received, 0, received.Length, SocketFlags.None, null, null);
									if (!res.AsyncWaitHandle.WaitOne(timer.RemainingMs, false)) {
										return false;
									}
									socket4.EndReceive(res);
									NetworkMessage message2 = NetworkMessage.FromBytes(received, null);
									// A reply that is not a verified Welcome falls through to the
									// final return, which yields false after the finally block
									// raises ServerNotFound.
									if (((point != null) && (message2.Command == NetworkMessageCommand.Welcome)) && VerifySignature(message2)) {
										this.sessionKey = message2.Data;
										this.serverEndPoint = new IPEndPoint(point.Address, this.limit.Port);
										return true;
									}
								} finally {
									this.CloseSocket(socket4);
								}
							}
						} finally {
							this.CloseSocket(socket2);
						}
					}
				}
			} finally {
				// This runs on every exit from the search, including early returns and exceptions,
				// so every failed search raises ServerNotFound exactly once.
				if (this.serverEndPoint == null) {
					this.OnFailure(new StatusChangedEventArgs(NetworkMessageCommand.Locate, ValidationResult2.ServerNotFound));
				}
			}
			return (this.serverEndPoint != null);
		}

		private void ReportError(string errorCode, object source, Exception exception, ErrorSeverity severity, params object[] args) {
			// Errors are forwarded under LicenseEvents.SyncRoot, and only to observers of this
			// license whose options enable error reporting.
			lock (LicenseEvents.SyncRoot) {
				foreach (ValidationObserver observer in this.limit.License.Observers) {
					if (observer.Options.ReportErrors) {
						observer.ReportError(errorCode, source, exception, severity, args);
					}
				}
			}
		}

		/// <summary>
		/// Checks the server's signature by removing Checksum, re-serializing the message without a
		/// key, and checking its SHA-1 hash against the removed value. The message's Checksum stays
		/// null afterwards.
		/// </summary>
		private static bool VerifySignature(NetworkMessage message) {
			byte[] checksum = message.Checksum;
			message.Checksum = null;
			using (RSACryptoServiceProvider provider = CreatePublicKeyProvider()) {
				return VerifyHash(provider, message.ToBytes(null), checksum);
			}
		}

		private static bool VerifyHash(RSACryptoServiceProvider provider, byte[] data, byte[] signature) {
			using (SHA1Managed managed = new SHA1Managed()) {
				byte[] buffer = managed.ComputeHash(data);
				// The hash algorithm is named "SHA1" when the OS major version is 5 or more, and
				// given by the OID string otherwise.
				return provider.VerifyHash(buffer, (Environment.OSVersion.Version.Major >= 5) ? "SHA1" : "1.3.14.3.2.26", signature);
			}
		}

		/// <summary>
		/// Builds the server's public key from an embedded image. The modulus is hidden in the low
		/// bits of the pixel bytes: two bytes give its length in machine byte order, then that many
		/// bytes follow.
		/// </summary>
		private static RSACryptoServiceProvider CreatePublicKeyProvider() {
			byte[] modulus;
			using (MemoryStream stream = new MemoryStream(ImageResources.ImageData01, false)) {
				using (Bitmap image = Image.FromStream(stream) as Bitmap) {
					BitmapData bitmapdata = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
					// The buffer holds the locked image rows as four bytes per pixel, Stride bytes
					// per row.
					byte[] buffer = new byte[bitmapdata.Stride * bitmapdata.Height];
					Marshal.Copy(bitmapdata.Scan0, buffer, 0, buffer.Length);
					byte[] dest = new byte[2];
					int offset = ReadHiddenBytes(dest, buffer, 0);
					modulus = new byte[BitConverter.ToInt16(dest, 0)];
					// Reading continues where the length ended. Starting at offset 0, the two
					// length bytes leave the offset at 21.
					ReadHiddenBytes(modulus, buffer, offset);
					image.UnlockBits(bitmapdata);
				}
			}
			return CreateProvider(
				new RSAParameters {
					Modulus = modulus,
					Exponent = new byte[] { 1, 0, 1 }
			});
		}

		/// <summary>
		/// Tries the named enhanced provider and rethrows its first error. After that error, it
		/// tries in turn: the default provider; the named provider and then the default with the
		/// machine key store; and a fixed container name with the user store and then the machine
		/// store. If all fail, it throws E_RSADenied wrapping the first error.
		/// </summary>
		private static RSACryptoServiceProvider CreateProvider(RSAParameters keyParameters) {
			CspParameters parameters = new CspParameters(1, "Microsoft Enhanced Cryptographic Provider v1.0", null);
			try {
				return TryCreateProvider(ref keyParameters, parameters, true);
			} catch (Exception ex) {
				parameters.ProviderName = null;
				RSACryptoServiceProvider provider = TryCreateProvider(ref keyParameters, parameters, false);
				if (provider != null) {
					return provider;
				}
				parameters.Flags = CspProviderFlags.UseMachineKeyStore;
				parameters.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";
				if ((provider = TryCreateProvider(ref keyParameters, parameters, false)) != null) {
					return provider;
				}
				parameters.Flags = CspProviderFlags.UseMachineKeyStore;
				parameters.ProviderName = null;
				if ((provider = TryCreateProvider(ref keyParameters, parameters, false)) != null) {
					return provider;
				}
				parameters.Flags = CspProviderFlags.NoFlags;
				parameters.KeyContainerName = "DLX_v3";
				parameters.ProviderName = null;
				if ((provider = TryCreateProvider(ref keyParameters, parameters, false)) != null) {
					return provider;
				}
				// ProviderName is still null from the previous attempt, so this try uses the
				// default provider.
				parameters.Flags = CspProviderFlags.UseMachineKeyStore;
				parameters.KeyContainerName = "DLX_v3";
				if ((provider = TryCreateProvider(ref keyParameters, parameters, false)) != null) {
					return provider;
				}
				throw new SecureLicenseException("E_RSADenied", ex);
			}
		}

		private static RSACryptoServiceProvider TryCreateProvider(ref RSAParameters keyParameters, CspParameters cspParameters, bool throwOnError) {
			try {
				RSACryptoServiceProvider provider;
				// The key size 0x180 is 384 bits. The imported parameters then replace the
				// generated key.
				provider = new RSACryptoServiceProvider(0x180, cspParameters);
				try {
					// Not persisting keeps the imported public key out of the key container. A
					// failure to set this is ignored.
					provider.PersistKeyInCsp = false;
				} catch {
				}
				provider.ImportParameters(keyParameters);
				return provider;
			} catch {
				if (throwOnError) {
					throw;
				}
			}
			return null;
		}

		/// <summary>
		/// Builds one byte from the lowest bit of eight pixel bytes, least significant bit first,
		/// and skips every byte whose index mod 4 is 3. From offset 0 it reads bytes 0, 1, 2, 4, 5,
		/// 6, 8 and 9, leaving the offset at 10.
		/// </summary>
		private static byte ReadHiddenByte(byte[] pixels, ref int offset) {
			byte value = 0;
			for (int bit = 0; bit < 8; bit++) {
				if ((offset % 4) == 3) {
					offset++;
				}
				value = (byte)(value | ((pixels[offset] & 1) << bit));
				offset++;
			}
			return value;
		}

		/// <summary>
		/// Returns the offset after the last byte read so the next call can continue from there.
		/// </summary>
		private static int ReadHiddenBytes(byte[] target, byte[] pixels, int offset) {
			for (int i = 0; i < target.Length; i++) {
				target[i] = ReadHiddenByte(pixels, ref offset);
			}
			return offset;
		}

		public ValidationResult2 Validate() {
			// Clearing the endpoint forces a new search. One timer of CheckTimeout × 1000 ms is
			// shared by the search and RequestUse.
			this.serverEndPoint = null;
			CountdownTimer timer = new CountdownTimer(this.limit.CheckTimeout * 0x3e8);
			if (this.TryLocateServer(timer.RemainingMs)) {
				return this.RequestUse(timer.RemainingMs);
			}
			// No Failure event is raised here, because TryLocateServer has already raised
			// ServerNotFound.
			return ValidationResult2.Failure;
		}

		/// <summary>
		/// Sends the license and limit ids, with the saved license file as Data. Only the result is
		/// returned; the reply message is discarded.
		/// </summary>
		public ValidationResult2 RequestUse(int timeout) {
			if (this.disposed) {
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			}
			if (this.serverEndPoint == null) {
				return this.RaiseFailure(NetworkMessageCommand.RequestUse, ValidationResult2.ServerNotFound);
			}
			NetworkMessage message = new NetworkMessage(NetworkMessageCommand.RequestUse);
			message.Values["LicenseId"] = this.limit.License.LicenseId;
			message.Values["LimitId"] = this.limit.LimitId;
			using (MemoryStream stream = new MemoryStream()) {
				this.limit.License.LicenseFile.Save(stream, false);
				message.Data = stream.ToArray();
			}
			NetworkMessage message2;
			return this.SendMessage(message, timeout, out message2);
		}

		public ValidationResult2 ReportInUse(int timeout) {
			if (this.disposed) {
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			}
			NetworkMessage message = new NetworkMessage(NetworkMessageCommand.InUse);
			NetworkMessage message2;
			return this.SendMessage(message, timeout, out message2);
		}

		public ValidationResult2 ReleaseUse(int timeout) {
			if (this.disposed) {
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			}
			// Callers that fail this check get Unknown, with no message sent and no event raised.
			if (!SecurityGuard.IsCallerAssignableTo(typeof(FloatingLimit))) {
				return ValidationResult2.Unknown;
			}
			CountdownTimer timer = new CountdownTimer(timeout);
			NetworkMessage message = new NetworkMessage(NetworkMessageCommand.ReleaseUse);
			ValidationResult2 result;
			// Release takes two messages on one timer. The out parameter replaces message with the
			// reply, whose ReflectSalt is echoed in ReleaseConfirm.
			if ((result = this.SendMessage(message, timer.RemainingMs, out message)) != ValidationResult2.Success) {
				return result;
			}
			NetworkMessage request = new NetworkMessage(NetworkMessageCommand.ReleaseConfirm);
			request.Values["ReflectSalt"] = message.Values["ReflectSalt"];
			return this.SendMessage(request, timer.RemainingMs, out message);
		}

		/// <summary>
		/// Sends one request on a new TCP connection and maps the reply to a result. The timer
		/// bounds each wait, and the socket send and receive timeouts are also set to the full
		/// timeout. Any exception after the null check becomes Failure.
		/// </summary>
		private ValidationResult2 SendMessage(NetworkMessage request, int timeout, out NetworkMessage response) {
			if (this.disposed) {
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			}
			SecurityGuard.ThrowIfNull(request, "message");
			response = null;
			try {
				CountdownTimer timer = new CountdownTimer(timeout);
				if (this.serverEndPoint == null) {
					return this.RaiseFailure(request.Command, ValidationResult2.ServerNotFound);
				}
				IAsyncResult res;
				Socket s = null;
				s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				try {
					s.Blocking = true;
					s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
					s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
					s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, 1);
					s.DontFragment = false;
					try {
						res = s.BeginConnect(this.serverEndPoint, null, null);
						if (!res.AsyncWaitHandle.WaitOne(timer.RemainingMs, false)) {
							return this.RaiseFailure(request.Command, ValidationResult2.ServerNotFound);
						}
						s.EndConnect(res);
					} catch (SocketException ex) {
						this.ReportError("E_UnexpectedValidate", this.limit, ex, ErrorSeverity.Low, new object[0]);
						return this.RaiseFailure(request.Command, ValidationResult2.ServerNotFound);
					}
					if (timer.IsExpired) {
						return this.RaiseFailure(request.Command, ValidationResult2.TimedOut);
					}
					// Each send stamps a new salt, overwriting any salt left on a reused request
					// such as MonitorLoop's InUse message. The reply must echo it.
					request.Values["Salt"] = Guid.NewGuid().ToString();
					request.Values["IsolationKey"] = this.limit.GetIsolationKey();
					request.Values["SerialNumber"] = this.limit.License.SerialNumber;
					request.ProcessId = Process.GetCurrentProcess().Id.ToString();
					byte[] buffer = request.ToBytes(this.sessionKey);
					res = s.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, null, null);
					if (!res.AsyncWaitHandle.WaitOne(timer.RemainingMs, false)) {
						return this.RaiseFailure(request.Command, ValidationResult2.TimedOut);
					}
					// A partial send counts as Failure.
					if (s.EndSend(res) != buffer.Length) {
						return this.RaiseFailure(request.Command, ValidationResult2.Failure);
					}
					if (timer.IsExpired) {
						return this.RaiseFailure(request.Command, ValidationResult2.TimedOut);
					}
					try {
						byte[] chunk = new byte[0x1000];
						using (MemoryStream stream = new MemoryStream(0x1000)) {
							bool flag = true;
							int num2 = 0x1000;

							// The first chunk gives the total message length as a big-endian Int32
							// at bytes 2 to 5. Reads continue until the stream holds at least that
							// many bytes. For example, a first chunk of 300 bytes that declares
							// 300 ends the loop after one read.
							while (stream.Length < num2) {
								res = s.BeginReceive(chunk, 0, chunk.Length, SocketFlags.None, null, null);
								if (!res.AsyncWaitHandle.WaitOne(timer.RemainingMs, false)) {
									return this.RaiseFailure(request.Command, ValidationResult2.TimedOut);
								}
								int count = s.EndReceive(res);
								// A zero-byte receive means the peer closed the connection before
								// the message was complete.
								if (count == 0) {
									return this.RaiseFailure(request.Command, ValidationResult2.Failure);
								}
								stream.Write(chunk, 0, count);
								if (flag) {
									flag = false;
									num2 = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(chunk, 2));
								}
							}
							stream.Position = 0L;
							response = NetworkMessage.FromStream(stream, null);
							this.CloseSocket(s);
						}
					} catch (Exception exception) {
						this.ReportError("E_UnexpectedValidate", this.limit, exception, ErrorSeverity.Low, new object[0]);
						return this.RaiseFailure(request.Command, ValidationResult2.Failure);
					}
					// Only a Reconnect is accepted without encryption, and HandleReconnect still
					// requires its signature. Any other unencrypted reply is Rejected.
					if (!response.IsEncrypted) {
						if (response.Command == NetworkMessageCommand.Reconnect) {
							return this.HandleReconnect(request, response);
						}
						return this.RaiseFailure(request.Command, ValidationResult2.Rejected);
					}
					try {
						response = response.Decrypt(this.sessionKey);
					} catch {
						if (response.Command == NetworkMessageCommand.Reconnect) {
							return this.HandleReconnect(request, response);
						}
						return this.RaiseFailure(request.Command, ValidationResult2.Rejected);
					}
					// A reply carrying a different salt is Rejected. A missing salt passes this
					// check, but Allowed still requires a salt to succeed.
					if (response.Values["Salt"] != null && response.Values["Salt"] != request.Values["Salt"]) {
						return this.RaiseFailure(request.Command, ValidationResult2.Rejected);
					}
					switch (response.Command) {
						case NetworkMessageCommand.Allowed:
							if (response.Values["Salt"] != null) {
								return ValidationResult2.Success;
							}
							return this.RaiseFailure(response.Command, ValidationResult2.Failure);

						case NetworkMessageCommand.Reconnect:
							return this.HandleReconnect(request, response);

						case NetworkMessageCommand.NotManaged:
							return this.RaiseFailure(request.Command, ValidationResult2.Rejected);
					}
					return this.RaiseFailure(request.Command, ValidationResult2.Unknown);
				} finally {
					this.CloseSocket(s);
				}
			} catch (Exception) {
				return this.RaiseFailure(request.Command, ValidationResult2.Failure);
			}
		}

		/// <summary>
		/// A signed Reconnect clears the endpoint, so the next Validate searches again, and returns
		/// Reconnect. An unsigned Reconnect gives Failure.
		/// </summary>
		private ValidationResult2 HandleReconnect(NetworkMessage request, NetworkMessage response) {
			if (!VerifySignature(response)) {
				return this.RaiseFailure(request.Command, ValidationResult2.Failure);
			}
			this.serverEndPoint = null;
			return this.RaiseFailure(request.Command, ValidationResult2.Reconnect);
		}

		/// <summary>
		/// Raises the event and returns the same result, so every failure path can end with a
		/// single return.
		/// </summary>
		private ValidationResult2 RaiseFailure(NetworkMessageCommand command, ValidationResult2 result) {
			this.OnFailure(new StatusChangedEventArgs(command, result));
			return result;
		}
		private void OnFailure(StatusChangedEventArgs args) {
			if (this.Failure != null) {
				this.Failure(this, args);
			}
		}

		/// <summary>
		/// Closes the socket gracefully: it shuts down sending, drains until the peer's Receive
		/// returns 0, shuts down receiving and then closes. An error of 10054 on the first shutdown
		/// is tolerated. Any other exception is reported rather than thrown.
		/// </summary>
		private void CloseSocket(Socket socket) {
			if (socket != null) {
				try {
					if (socket.Connected) {
						try {
							socket.Shutdown(SocketShutdown.Send);
						} catch (SocketException exception) {
							if (exception.ErrorCode != 10054) {
								throw;
							}
						}
						if (socket.Connected) {
							byte[] drain = new byte[0x400];
							while (socket.Receive(drain) > 0) ;
						}
						socket.Shutdown(SocketShutdown.Receive);
					}
					socket.Close();
				} catch (Exception exception2) {
					this.ReportError("E_UnexpectedValidate", this.limit, exception2, ErrorSeverity.Low, new object[0]);
				}
			}
		}

		private readonly IPEndPoint listenEndPoint;
		private readonly IPEndPoint broadcastEndPoint;
		private readonly IPEndPoint multicastEndPoint;
		/// <summary>
		/// Controls only whether SendInUse reports its swallowed exceptions to the global observer.
		/// </summary>
		internal bool VerboseLogging;

		internal void Start() {
			if (this.disposed) {
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			}
			SecurityGuard.IsCallerAssignableTo(typeof(FloatingLimit));
			// The lock and the null check ensure at most one monitor thread is started.
			lock (LicenseEvents.MonitorSyncRoot) {
				if (this.monitorThread == null) {
					this.monitorThread = new Thread(new ThreadStart(this.MonitorLoop));
					this.monitorThread.IsBackground = true;
					this.monitorThread.Start();
					this.stopEvent.Reset();
				}
			}
		}

		/// <summary>
		/// Each round waits the use interval for a stop signal, with a minimum of 1000 ms;
		/// RemoteUseTimeout 0 gives 1000 ms. It then retries InUse once a second until it succeeds,
		/// the round's timer expires, or the server is lost. An exit without a stop signal raises
		/// LicenseChanged.
		/// </summary>
		private void MonitorLoop() {
			this.stoppedEvent.Reset();
			int timeout = Math.Max(0x3e8, this.limit.RemoteUseTimeout * 0x3e8);
			bool stopped = false;
			CountdownTimer timer;
			do {
				if (this.stopEvent.WaitOne(timeout, false)) {
					stopped = true;
					break;
				}
				timer = new CountdownTimer(timeout);
				NetworkMessage message = new NetworkMessage(NetworkMessageCommand.InUse);
				while (!timer.IsExpired && !this.SendInUse(message) && this.serverEndPoint != null) {
					Thread.Sleep(0x3e8);
				}
			} while (!timer.IsExpired && (this.serverEndPoint != null));
			if (!stopped) {
				LicenseEvents.OnLicenseChanged(null, new LicenseEventArgs(this.limit.License, null, null));
			}
			// The thread field is cleared before stoppedEvent is set, so a Stop that has finished
			// waiting sees no running loop, and Start can create a new one.
			lock (LicenseEvents.MonitorSyncRoot) {
				this.monitorThread = null;
			}

			this.stoppedEvent.Set();
		}

		/// <summary>
		/// On ServerNotFound or Reconnect it runs Validate, which searches again and requests a
		/// use, then retries the send once. Any other result, or a second failure, returns false.
		/// Exceptions are swallowed and reported only when VerboseLogging is set and a global
		/// observer exists.
		/// </summary>
		private bool SendInUse(NetworkMessage message) {
			try {
				bool retried = false;
				while (true) {
					NetworkMessage response;
					ValidationResult2 result = this.SendMessage(message, this.limit.CheckTimeout * 0x3e8, out response);
					if (result == ValidationResult2.Success) {
						return true;
					}
					if (result != ValidationResult2.ServerNotFound && result != ValidationResult2.Reconnect) {
						return false;
					}
					if ((this.Validate() != ValidationResult2.Success) || retried) {
						return false;
					}
					retried = true;
				}
			} catch (Exception exception) {
				if (this.VerboseLogging && (ValidationObserver.Global != null)) {
					ValidationObserver.Global.ReportError("E_UnexpectedValidate", this.limit, exception, ErrorSeverity.Low, new object[0]);
				}
			}
			return false;
		}

		/// <summary>
		/// Signals the loop and waits up to timeout for it to finish, then aborts the thread,
		/// ignoring any error. It does nothing when no thread is running, and throws once disposed.
		/// </summary>
		internal void Stop(int timeout) {
			if (!this.disposed) {
				if (this.monitorThread != null) {
					this.stopEvent.Set();
					if ((this.monitorThread != null) && !this.stoppedEvent.WaitOne(timeout, false)) {
						try {
							this.monitorThread.Abort();
						} catch {
						}
					}
				}
				return;
			}
			throw new ObjectDisposedException("FloatingLicenseMonitor");
		}
	}
}
