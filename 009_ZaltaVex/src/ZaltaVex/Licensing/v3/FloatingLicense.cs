/*
 * Holds a client's claim on a floating license by talking to a license server over the network.
 * TryLocate finds the server and keeps its address and the secret from its verified Welcome reply.
 * It tries loopback when binding the listening port fails with one particular error; otherwise it
 * sends a Locate request by multicast, then broadcast, and waits for the server to connect back
 * over TCP. RequestUse, CheckInUse and ReleaseUse each open a fresh connection through
 * GetRemoteConfirmation, which raises Failure for every outcome other than Confirmed.
 * StartMonitoring runs a background loop that repeats the in-use check and reconnects once when
 * the server is lost. The server's RSA public key is read from the low bits of an embedded image.
 */
using System;
using System.Net;
using System.Threading;
using System.Text;
using System.Net.Sockets;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ZaltaVex.Licensing.v3 {
	internal sealed class FloatingLicenseMonitor: IDisposable {
		/// <summary>
		/// The limit supplies the port, the timeouts in seconds, the isolation key and the license
		/// whose contexts receive logged errors.
		/// </summary>
		private readonly FloatingLimit ment;
		/// <summary>
		/// Listening endpoint on every local address; the server answers a Locate by connecting
		/// back to this port.
		/// </summary>
		private readonly IPEndPoint reqEp;
		private readonly IPEndPoint bcastEp;
		private readonly IPEndPoint mcastEp;
		internal bool LogErrors;
		private bool Disposed;

		public event StatusChangedHandler Failure;
		private void OnFailure(ResultEventArgs e) {
			if (Failure != null) Failure(this, e);
		}
		/// <summary>
		/// Cached server endpoint, always built with the limit's port rather than the port the
		/// server connected from. Null means "not located"; TryConnect and KeepTrying clear it to
		/// force a fresh locate.
		/// </summary>
		private IPEndPoint remoteAddress; 
		/// <summary>
		/// endSignal asks the monitoring thread to stop, and isDone is set by that thread as it
		/// exits, so Stop can wait for it.
		/// </summary>
		private readonly ManualResetEvent endSignal = new ManualResetEvent(false);
		private readonly ManualResetEvent isDone = new ManualResetEvent(false);
		/// <summary>
		/// Taken from the Data of the verified Welcome reply; it is passed to GetBytes for every
		/// request and to Decrypt for every reply.
		/// </summary>
		private byte[] remoteSecret;
		private Thread thread;

		public FloatingLicenseMonitor(FloatingLimit limit) {
			ment = limit;
			reqEp = new IPEndPoint(IPAddress.Any, limit.Port);
			bcastEp = new IPEndPoint(IPAddress.Broadcast, limit.Port);
			mcastEp = new IPEndPoint(new IPAddress(3772834016L), limit.Port);
		}
		/// <summary>
		/// Only the disposing path does work: it gives the monitoring thread one second to end
		/// before the wait handles are closed. The finalizer path does nothing.
		/// </summary>
		private void Dispose(bool disposing) {
			if (disposing) {
				int timeout = 1000;
				this.Stop(timeout);
				this.endSignal.Close();
				this.isDone.Close();
				this.Disposed = true;
			}
		}

		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		~FloatingLicenseMonitor() {
			this.Dispose(false);
		}

		/// <summary>
		/// Null until TryLocate has succeeded, and again after a Reconnect reply or a new
		/// TryConnect clears the cached endpoint.
		/// </summary>
		public IPAddress ServerAddress { get { return (this.remoteAddress != null) ? this.remoteAddress.Address : null; } }

		/// <summary>
		/// The result is cached, so a second call returns true at once. Any path that leaves the
		/// address unset, whether by a false return or an exception, raises Failure with AllFailed
		/// from the outer finally. The one exception is the caller check, which returns before the
		/// try block.
		/// </summary>
		public bool TryLocate(int receiveTimeout) {
			if (Disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			// Callers whose type is neither assignable to FloatingLimit nor this type get false
			// without any network traffic or Failure event.
			if (!Guard.IsCallerAssignableTo(typeof(FloatingLimit)) && !Guard.IsCallerOfSameType()) return false;

			if (this.remoteAddress != null) return true;
			// One timer spans the whole locate, so connecting, sending and each wait share the
			// single receiveTimeout budget.
			LeaseTimer to = new LeaseTimer(receiveTimeout);

			IPEndPoint endPoint = null;
			IAsyncResult ar = null;

			byte[] request = new NetworkMessage(NetworkMessageCommand.Locate) {
				Values = { ["IsolationKey"] = ment.GetIsolationKey() }
			}.GetBytes(null);

			this.remoteAddress = null;

			try {
				using (Socket udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
					udpSocket.Blocking = true;

					using (Socket tcpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
						try {
							tcpSocket.Blocking = true;

							try {
								// The TCP listener must be bound before the UDP request goes out,
								// or the server's connect-back could arrive before anyone is
								// listening.
								tcpSocket.Bind(reqEp);
								tcpSocket.Listen(1);
							} catch (SocketException sockEx) {
								// Only this one bind error leads to the loopback attempt; every
								// other bind failure is logged and rethrown.
								if (sockEx.ErrorCode != 10048) {
									OnBackgroundException("E_UnexpectedValidate", ment, sockEx, ErrorSeverity.Low);
									throw;
								} else {
									using (Socket loopback = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
										try {
											loopback.Blocking = true;
											// Connects to the same port on the loopback address
											// and sends the Locate request directly instead of
											// multicasting.
											loopback.Connect(new IPEndPoint(IPAddress.Loopback, ment.Port));

											endPoint = loopback.RemoteEndPoint as IPEndPoint;

											loopback.Send(request);
											// The Welcome reply must arrive in one receive and fit
											// in 512 bytes.
											byte[] buf = new byte[512];
											ar = loopback.BeginReceive(buf, 0, buf.Length, SocketFlags.None, null, null);
											if (!ar.AsyncWaitHandle.WaitOne(to.RemainingMs, false)) return false;

											loopback.EndReceive(ar);

											NetworkMessage response = NetworkMessage.FromBuffer(buf, null);

											CloseSocket(loopback);

											if (endPoint != null && response.Command == NetworkMessageCommand.Welcome && VerifySignature(response)) {
												this.remoteSecret = response.Data;
												this.remoteAddress = new IPEndPoint(endPoint.Address, ment.Port);
												return true;
											}

											return false;
										} catch (Exception ex) {
											OnBackgroundException("E_UnexpectedValidate", ment, ex, ErrorSeverity.Low);

											if (!(ex is SocketException)) throw;
											// Only socket exceptions with these codes are
											// swallowed after logging; control then falls through
											// to the multicast path. Anything else is rethrown.
											switch (((SocketException)ex).ErrorCode) {
												case 10051:
												case 10054:
												case 10060:
												case 10061:
												case 10065:
													break;
												default: throw;
											}
										}
									}
								}
							}
							udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
							// A time-to-live of 1 keeps the multicast request on the local network
							// segment.
							udpSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
							udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
							udpSocket.SendTo(request, mcastEp);

							if (to.Expired) return false;

							ar = tcpSocket.BeginAccept(null, null);
							// When no connection arrived and the timer still has time left, the
							// request is repeated by broadcast. The repeat waits on a fresh timer
							// for the full receiveTimeout.
							if (!ar.AsyncWaitHandle.WaitOne(to.RemainingMs, false)) {
								if (to.Expired) return false;

								to = new LeaseTimer(receiveTimeout);
								udpSocket.SendTo(request, bcastEp);
								ar = tcpSocket.BeginAccept(null, null);
								if (!ar.AsyncWaitHandle.WaitOne(to.RemainingMs, false)) return false;
							}

							using (Socket remote = tcpSocket.EndAccept(ar)) {
								try {
									remote.Blocking = true;

									// The remote endpoint is read here because the socket is
									// closed in the finally block below. Only its address is kept;
									// the port is replaced by the limit's port.
									endPoint = remote.RemoteEndPoint as IPEndPoint;

									byte[] buf = new byte[512];
									ar = remote.BeginReceive(buf, 0, buf.Length, SocketFlags.None, null, null);
									if (!ar.AsyncWaitHandle.WaitOne(to.RemainingMs, false)) return false;

									remote.EndReceive(ar);
									NetworkMessage response = NetworkMessage.FromBuffer(buf, null);

									// A reply counts only if it is a Welcome whose RSA signature
									// verifies; anything else ends with remoteAddress still null.
									if (endPoint != null && response.Command == NetworkMessageCommand.Welcome && VerifySignature(response)) {
										this.remoteSecret = response.Data;
										this.remoteAddress = new IPEndPoint(endPoint.Address, ment.Port);
										return true;
									}

								} finally {
									CloseSocket(remote);
								}
							}
						} finally {
							CloseSocket(tcpSocket);
						}
					}
				}
			} finally {
				if (this.remoteAddress == null) this.OnFailure(new ResultEventArgs(NetworkMessageCommand.Locate, RenewalStatus.AllFailed));
			}
			return (this.remoteAddress != null);
		}

		/// <summary>
		/// Logs under LicenseValidator.syncRoot to every context of the license that has LogErrors
		/// enabled. The flag form of Monitor.Enter ensures Exit runs only if the lock was actually
		/// taken.
		/// </summary>
		private void OnBackgroundException(string code, object target, Exception ex, ErrorSeverity severity, params object[] args) {
			object lockKey = LicenseValidator.syncRoot;
			bool __lockWasTaken = false;
			try {
				Monitor.Enter(lockKey, ref __lockWasTaken);
				foreach (LicenseContext2 d in this.ment.License.Contexts) {
					if (d.Settings.LogErrors) d.Log(code, target, ex, severity, args);
				}
			} finally {
				if (__lockWasTaken) Monitor.Exit(lockKey);
			}
		}

		/// <summary>
		/// The signature covers the message bytes as serialized with Checksum set to null. The
		/// checksum is removed before serializing, and the message is left without it afterwards.
		/// </summary>
		private static bool VerifySignature(NetworkMessage response) {
			byte[] signature = response.Checksum;
			response.Checksum = null;
			using (RSACryptoServiceProvider csp = GetPublicKey()) {
				return VerifySignature(csp, response.GetBytes(null), signature);
			}
		}
		private static bool VerifySignature(RSACryptoServiceProvider csp, byte[] toBeSigned, byte[] signature) {
			using (SHA1Managed hash = new SHA1Managed()) {
				byte[] hashed = hash.ComputeHash(toBeSigned);
				// The algorithm is named differently depending on whether the OS major version is
				// at least 5.
				return csp.VerifyHash(hashed, (Environment.OSVersion.Version.Major >= 5)
					? "SHA1"
					: "1.3.14.3.2.26", signature
				);
			}
		}

		/// <summary>
		/// The bitmap is locked as 32 bits per pixel, so the raw bytes come in groups of four. A
		/// 16-bit length, read with BitConverter in machine byte order, is taken from the start of
		/// the hidden data. That many modulus bytes follow, starting where the length ended. The
		/// exponent is the common value 65537.
		/// </summary>
		private static RSACryptoServiceProvider GetPublicKey() {
			byte[] mod;
			using (MemoryStream resStream = new MemoryStream(EmbeddedImages.ImageData01, false)) {
				using (Bitmap map = Image.FromStream(resStream) as Bitmap) {
					BitmapData lockData = map.LockBits(new Rectangle(0, 0, map.Width, map.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
					byte[] data = new byte[lockData.Stride * lockData.Height];
					Marshal.Copy(lockData.Scan0, data, 0, data.Length);
					byte[] temp = new byte[2];
					int pos = ExtractBits(temp, data, 0);
					mod = new byte[BitConverter.ToInt16(temp, 0)];
					ExtractBits(mod, data, pos);
					map.UnlockBits(lockData);
				}
			}
			return GetPublicKey(new RSAParameters {
				Modulus = mod,
				Exponent = new byte[] { 1, 0, 1 }
			});
		}

		/// <summary>
		/// The first attempt uses the named provider and lets its exception escape into the catch.
		/// The fallbacks then try no provider name, the machine key store, and a named key
		/// container, each returning null on failure. If all of them fail, the first exception is
		/// wrapped in E_RSADenied.
		/// </summary>
		private static RSACryptoServiceProvider GetPublicKey(RSAParameters pars) {
			CspParameters csp0 = new CspParameters(1, "Microsoft Enhanced Cryptographic Provider v1.0");
			try {
				return GetPublicKey(ref pars, csp0, true);
			} catch (Exception rsaEx) {
				csp0.ProviderName = null;

				{
					RSACryptoServiceProvider rsa = GetPublicKey(ref pars, csp0, false);
					if (rsa != null) return rsa;
				}
				csp0.Flags = CspProviderFlags.UseMachineKeyStore;
				csp0.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";

				RSACryptoServiceProvider ret = GetPublicKey(ref pars, csp0, false);
				if (ret != null) return ret;
				csp0.Flags = CspProviderFlags.UseMachineKeyStore;
				csp0.ProviderName = null;

				ret = GetPublicKey(ref pars, csp0, false);
				if (ret != null) return ret;
				csp0.Flags = CspProviderFlags.NoFlags;
				csp0.KeyContainerName = "DLX_v3";
				csp0.ProviderName = null;

				ret = GetPublicKey(ref pars, csp0, false);
				if (ret != null) return ret;
				csp0.Flags = CspProviderFlags.UseMachineKeyStore;
				csp0.KeyContainerName = "DLX_v3";

				ret = GetPublicKey(ref pars, csp0, false);

				if (ret != null) return ret;

				throw new SecureLicenseException("E_RSADenied", rsaEx);
			}
		}

		private static RSACryptoServiceProvider GetPublicKey(ref RSAParameters pars, CspParameters csp, bool throwEx) {
			try {
				// The 384-bit size only creates the object; ImportParameters then replaces the key
				// with the modulus read from the image.
				RSACryptoServiceProvider ret = new RSACryptoServiceProvider(384, csp);
				try {
					// Keeps the imported key out of the key container. Providers that refuse this
					// setting are tolerated.
					ret.PersistKeyInCsp = false;
				} catch {
				}
				ret.ImportParameters(pars);
				return ret;
			} catch {
				if (throwEx) throw;
			}
			return null;
		}

		/// <summary>
		/// Builds one byte from the least significant bits of eight source bytes, lowest bit first,
		/// skipping each byte whose index mod 4 is 3. Starting at n = 0, it reads bytes 0, 1, 2, 4,
		/// 5, 6, 8 and 9 and leaves n at 10.
		/// </summary>
		private static byte ExtractByte(byte[] bits, ref int n) {
			byte ret = 0;
			for (int i = 0; i < 8; ++i) {
				int offset = n % 4, inc = 3;
				if (offset == inc) ++n;
				ret |= (byte)((bits[n++] & 1) << i);
			}
			return ret;
		}
		/// <summary>
		/// Returns the index after the last byte read, so a later call can continue where this one
		/// stopped.
		/// </summary>
		private static int ExtractBits(byte[] to, byte[] from, int n) {
			for (int i = 0; i < to.Length; ++i) {
				to[i] = ExtractByte(from, ref n);
			}
			return n;
		}

		/// <summary>
		/// Always discards the cached server and locates again. Locate and RequestUse share one
		/// budget of CheckTimeout seconds; for example, 5 gives 5000 ms in total, and RequestUse
		/// gets whatever locating left over.
		/// </summary>
		public RenewalStatus TryConnect() {
			this.remoteAddress = null;
			LeaseTimer to = new LeaseTimer(ment.CheckTimeout * 1000);
			if (this.TryLocate(to.RemainingMs)) {
				return this.RequestUse(to.RemainingMs);
			}
			return RenewalStatus.Expired;
		}

		public RenewalStatus RequestUse(int receiveTimeout) {
			if (Disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			if (this.remoteAddress == null) return this.GetRemoteCheckError(NetworkMessageCommand.RequestUse, RenewalStatus.AllFailed);

			NetworkMessage request = new NetworkMessage(NetworkMessageCommand.RequestUse);
			// The request carries the license and limit identifiers, plus the whole serialized
			// license file as Data.
			request.Values["LicenseId"] = this.ment.License.LicenseId;
			request.Values["LimitId"] = this.ment.LimitId;

			using (MemoryStream lic = new MemoryStream()) {
				this.ment.License.LicenseFile.WriteTo(lic, false);
				request.Data = lic.ToArray();
			}

			NetworkMessage response;
			return this.GetRemoteConfirmation(request, receiveTimeout, out response);
		}

		public RenewalStatus CheckInUse(int receiveTimeout) {
			if (Disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			NetworkMessage query = new NetworkMessage(NetworkMessageCommand.InUse);
			NetworkMessage response;
			return this.GetRemoteConfirmation(query, receiveTimeout, out response);
		}

		public RenewalStatus ReleaseUse(int receiveTimeout) {
			if (Disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			if (!Guard.IsCallerAssignableTo(typeof(FloatingLimit))) return RenewalStatus.None;
			LeaseTimer to = new LeaseTimer(receiveTimeout);
			NetworkMessage msg = new NetworkMessage(NetworkMessageCommand.ReleaseUse);
			NetworkMessage response;
			// Release is a two-step exchange. The ReleaseConfirm echoes the ReflectSalt from the
			// first reply, and both steps draw on the same timer.
			RenewalStatus ret = this.GetRemoteConfirmation(msg, to.RemainingMs, out response);
			if (ret != RenewalStatus.Confirmed) return ret;

			NetworkMessage confirm = new NetworkMessage(NetworkMessageCommand.ReleaseConfirm);
			confirm.Values["ReflectSalt"] = response.Values["ReflectSalt"];
			return this.GetRemoteConfirmation(confirm, to.RemainingMs, out response);
		}

		/// <summary>
		/// Each call opens and closes its own TCP connection to the cached server. Every failure
		/// becomes a status, with Failure raised, rather than an exception. Only an Allowed reply
		/// that echoes the request's salt yields Confirmed.
		/// </summary>
		private RenewalStatus GetRemoteConfirmation(NetworkMessage request, int receiveTimeout, out NetworkMessage response) {
			if (Disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			Guard.ThrowIfNull(request, "message");
			response = null;

			try {
				LeaseTimer to = new LeaseTimer(receiveTimeout);

				if (this.remoteAddress == null) return this.GetRemoteCheckError(request.Command, RenewalStatus.AllFailed);
				IAsyncResult ar;

				Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				try {
					client.Blocking = true;

					client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, receiveTimeout);
					client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, receiveTimeout);
					client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, 1);
					client.DontFragment = false;
					try {
						ar = client.BeginConnect(this.remoteAddress, null, null);
						if (!ar.AsyncWaitHandle.WaitOne(to.RemainingMs, false)) return this.GetRemoteCheckError(request.Command, RenewalStatus.AllFailed);

						client.EndConnect(ar);
					} catch (SocketException sockEx) {
						OnBackgroundException("E_UnexpectedValidate", ment, sockEx, ErrorSeverity.Low);
						return this.GetRemoteCheckError(request.Command, RenewalStatus.AllFailed);
					}

					if (to.Expired) return this.GetRemoteCheckError(request.Command, RenewalStatus.TimedOut);

					// A new salt is written into the request on each call. A message object that
					// is reused, as in KeepChecking, is overwritten each time, so a reply can only
					// match the latest send.
					request.Values["Salt"] = Guid.NewGuid().ToString();
					request.Values["IsolationKey"] = ment.GetIsolationKey();
					request.Values["SerialNumber"] = ment.License.SerialNumber;
					request.ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();

					byte[] toBeSent = request.GetBytes(this.remoteSecret);

					ar = client.BeginSend(toBeSent, 0, toBeSent.Length, SocketFlags.None, null, null);
					if (!ar.AsyncWaitHandle.WaitOne(to.RemainingMs, false)) return this.GetRemoteCheckError(request.Command, RenewalStatus.TimedOut);

					if (client.EndSend(ar) != toBeSent.Length) {
						return this.GetRemoteCheckError(request.Command, RenewalStatus.Expired);
					}

					if (to.Expired) return this.GetRemoteCheckError(request.Command, RenewalStatus.TimedOut);

					try {
						byte[] recbuf = new byte[4096];
						using (MemoryStream assembly = new MemoryStream(256*16)) {
							bool firstRead = true;
							// Starts as an upper bound and is replaced after the first read by the
							// length in the reply header. For example, header bytes 2 to 5 reading
							// 00 00 01 2C give 300, so receiving stops once at least 300 bytes are
							// assembled.
							int totalRead = 256*16;
							while (assembly.Length < totalRead) {
								ar = client.BeginReceive(recbuf, 0, recbuf.Length, SocketFlags.None, null, null);
								if (!ar.AsyncWaitHandle.WaitOne(to.RemainingMs, false)) return this.GetRemoteCheckError(request.Command, RenewalStatus.TimedOut);
								int readCount = client.EndReceive(ar);
								assembly.Write(recbuf, 0, readCount);
								if (firstRead) {
									firstRead = false;
									// the message length is stored in network order at position 2
									totalRead = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(recbuf, 2));
								}
							}
							assembly.Position = 0;
							response = NetworkMessage.FromStream(assembly, null);
							CloseSocket(client);
						}
					} catch (Exception recEx) {
						OnBackgroundException("E_UnexpectedValidate", ment, recEx, ErrorSeverity.Low);
						return this.GetRemoteCheckError(request.Command, RenewalStatus.Expired);
					}

					// An unencrypted reply, or one that fails to decrypt, is accepted only as a
					// Reconnect, and KeepTrying still requires its signature. Anything else is
					// reported as possible tampering.
					if (!response.IsEncrypted) {
						if (response.Command==NetworkMessageCommand.Reconnect) {
							return this.KeepTrying(request, response);
						}
						return this.GetRemoteCheckError(request.Command, RenewalStatus.PossibleTamper);
					}
					try {
						response = response.Decrypt(this.remoteSecret);
					} catch {
						if (response.Command == NetworkMessageCommand.Reconnect) {
							return this.KeepTrying(request, response);
						}
						return this.GetRemoteCheckError(request.Command, RenewalStatus.PossibleTamper);
					}

					// A reply without a salt passes this check, but then it can only succeed as
					// Reconnect, since Allowed requires a salt.
					if (response.Values["Salt"] != null && response.Values["Salt"] != request.Values["Salt"]) {
						return this.GetRemoteCheckError(request.Command, RenewalStatus.PossibleTamper);
					}

					switch (response.Command) {
						case NetworkMessageCommand.Allowed:
							if (response.Values["Salt"] != null) return RenewalStatus.Confirmed;
							return this.GetRemoteCheckError(response.Command, RenewalStatus.Expired);
						case NetworkMessageCommand.Reconnect:
							return this.KeepTrying(request, response);
						case NetworkMessageCommand.NotManaged:
							return this.GetRemoteCheckError(request.Command, RenewalStatus.PossibleTamper);
						default:
							return this.GetRemoteCheckError(request.Command, RenewalStatus.None);
					}
				} finally {
					CloseSocket(client);
				}
			} catch (Exception) {
				return this.GetRemoteCheckError(request.Command, RenewalStatus.Expired);
			}
		}

		/// <summary>
		/// A Reconnect reply with a valid signature clears the cached server so the next attempt
		/// locates again, and reports Cancelled. An unsigned one reports Expired and keeps the
		/// address.
		/// </summary>
		private RenewalStatus KeepTrying(NetworkMessage request, NetworkMessage response) {
			if (!VerifySignature(response)) return this.GetRemoteCheckError(request.Command, RenewalStatus.Expired);
			this.remoteAddress = null; //reset address for next try
			return this.GetRemoteCheckError(request.Command, RenewalStatus.Cancelled);
		}

		private RenewalStatus GetRemoteCheckError(NetworkMessageCommand command, RenewalStatus e) {
			this.OnFailure(new ResultEventArgs(command, e));
			return e;
		}

		/// <summary>
		/// Closes gracefully: it stops sending, then drains incoming data until the peer closes its
		/// side. A connection reset during the send shutdown is ignored. Any other error is logged,
		/// never thrown.
		/// </summary>
		private void CloseSocket(Socket socket) {
			if (socket == null) return;
			try {
				if (socket.Connected) {
					try {
						socket.Shutdown(SocketShutdown.Send);
					} catch (SocketException sockEx) {
						if (sockEx.ErrorCode != 10054) throw;
					}
					if (socket.Connected) {
						byte[] buf = new byte[1024];
						while (socket.Receive(buf) > 0) ;
					}
					socket.Shutdown(SocketShutdown.Receive);
				}
				socket.Close();
			} catch (Exception ex) {
				OnBackgroundException("E_UnexpectedValidate", ment, ex, ErrorSeverity.Low);
			}
		}


		internal void StartMonitoring() {
			if (this.Disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			// The lock makes sure only one monitoring thread exists. endSignal is reset so that a
			// signal left over from an earlier Stop does not end the new loop.
			lock (LicenseValidator.secondarySyncRoot) {
				if (this.thread == null) {
					thread = new Thread(KeepChecking);
					thread.IsBackground = true;
					thread.Start();
					endSignal.Reset();
				}
			}
		}

		private void KeepChecking() {
			this.isDone.Reset();
			// The check interval is RemoteUseTimeout seconds with a floor of one second; for
			// example, 0 gives 1000 ms.
			int timeout = Math.Max(1000, ment.RemoteUseTimeout * 1000);
			bool lost = false;
			while (!this.endSignal.WaitOne(timeout, false)) {
				LeaseTimer to = new LeaseTimer(timeout);
				NetworkMessage msg = new NetworkMessage(NetworkMessageCommand.InUse);
				// Within one interval, failed checks are retried every second. The claim is lost
				// when the interval runs out, or when a Reconnect has cleared the server address.
				while (!to.Expired) {
					if (this.CheckRemote(msg)) break;
					if (this.remoteAddress == null) break;
					Thread.Sleep(1000);
				}
				if (to.Expired || this.remoteAddress == null) {
					lost = true;
					break;
				}
			}
			// ValidationFailed is raised only when the claim was lost, not when Stop ended the
			// loop.
			if (lost) LicenseValidator.RaiseValidationFailed(null, new LicenseValidationEventArgs(ment.License, null, null));
			object lockKey = LicenseValidator.secondarySyncRoot;
			bool __lockWasTaken = false;
			try {
				Monitor.Enter(lockKey, ref __lockWasTaken);
				// Clearing the thread under the same lock that StartMonitoring uses lets a later
				// StartMonitoring create a new thread.
				this.thread = null;
			} finally {
				if (__lockWasTaken) Monitor.Exit(lockKey);
			}
			this.isDone.Set();
		}

		private bool CheckRemote(NetworkMessage request) {
			try {
				bool retried = false;
				while (true) {
					NetworkMessage response;
					// AllFailed and Cancelled mean the server is unreachable or asked for a
					// reconnect. For these, TryConnect locates again and re-requests use, and the
					// check is repeated once. Every other status fails at once.
					RenewalStatus e = this.GetRemoteConfirmation(request, ment.CheckTimeout * 1000, out response);
					if (e == RenewalStatus.Confirmed) return true;
					switch (e) {
						case RenewalStatus.AllFailed:
						case RenewalStatus.Cancelled:
							// TryConnect runs again on the second failure too, but because retried
							// is already set, the result is false.
							if (this.TryConnect() == RenewalStatus.Confirmed && !retried) {
								retried = true;
								continue;
							}
							return false;
						default:
							return false;
					}
				}
			} catch (Exception ex ){
				if (LogErrors && LicenseContext2.Current != null) {
					LicenseContext2.Current.Log("E_UnexpectedValidate", ment, ex, ErrorSeverity.Low);
				}
			}
			return false;
		}

		/// <summary>
		/// Signals the loop, then waits up to the given milliseconds for isDone. If the thread has
		/// not finished by then, it is aborted and any error from the abort is ignored.
		/// </summary>
		internal void Stop(int timeout) {
			if (Disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			Thread th = thread;
			if (th == null) return;
			endSignal.Set();

			if (thread == null) return;
			if (!isDone.WaitOne(timeout, false)) {
				try {
					thread.Abort();
				} catch {
				}
			}
		}


	}

	/// <summary>
	/// Measures a countdown from the moment of construction. A timeout of -1 means "wait forever":
	/// it never expires and reports -1, which WaitOne treats as infinite.
	/// </summary>
	internal sealed class LeaseTimer {
		private DateTime when;
		private int timeout;
		public LeaseTimer(int timeout) {
			this.timeout = timeout;
			this.when = DateTime.Now;
		}

		public bool Expired { get { return this.timeout != -1 && this.RemainingMs == 0; } }

		public int RemainingMs {
			get {
				if (this.timeout == -1) return -1;

				// The remaining time never goes below zero; for example, a 5000 ms timer read 1200
				// ms later gives 3800, and read 6000 ms later gives 0.
				int ret = this.timeout - (int)(DateTime.Now - this.when).TotalMilliseconds;
				return (ret < 0) ? 0 : ret;
			}
		}
	}
}
