/*
 * Finds a floating-license server on the local network and holds this process's seat with it over
 * TCP. TryLocate first tries a server already bound to the port, reaching it over loopback.
 * Otherwise it listens on the port, sends a Locate message by multicast and then broadcast, and
 * waits for the server to connect back with a signed Welcome; that message's Data becomes the salt
 * for all later messages. RequestUse, ReportInUse and ReleaseUse all go through SendMessage, which
 * turns each reply into a ReleaseStep and raises Failure for every unsuccessful outcome. Start
 * runs a background thread that sends InUse at intervals and locates the server again after Error
 * or Eta; Stop ends that thread through _continueCheck and waits for it on _checkSupended.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Holds shared state in _psever and _salt. TryLocate sets both together, and only from a
	/// verified Welcome. ValidateLicense and a verified Reconnect reply clear _psever, which makes
	/// the next call locate the server again.
	/// </summary>
	internal sealed class FloatingLicenseMonitor : IDisposable
	{
		/// <summary>
		/// Provider type passed to CspParameters in GetRSACryptoServiceProvider.
		/// </summary>
		private const Int32 ProvRsaFull = 1;

		/// <summary>
		/// Raised through SendFailureMessage for every unsuccessful outcome, and once by TryLocate
		/// when no server was found; handlers receive the command and the ReleaseStep.
		/// </summary>
		public event MessageHandler Failure;
		private void OnFailure(MessageEventArgs e)
		{
			if (this.Failure != null)
				this.Failure(this, e);
		}

		/// <summary>
		/// Set by Stop to end the checking loop. CheckFloatingLicense waits on it between rounds,
		/// so the same wait also serves as the interval delay.
		/// </summary>
		private readonly ManualResetEvent _continueCheck = new ManualResetEvent(false);
		/// <summary>
		/// Reset when the checking thread begins and set as its last step, so Stop can wait for the
		/// thread to finish.
		/// </summary>
		private readonly ManualResetEvent _checkSupended = new ManualResetEvent(false);

		private readonly FloatingLimit _parent;
		private Thread _checkingThread;
		/// <summary>
		/// Server endpoint: the address the server was reached at or connected from, combined with
		/// the configured port rather than the remote port.
		/// </summary>
		private IPEndPoint _psever;
		/// <summary>
		/// Data from the server's Welcome; passed to GetBytes and Unencrypt for every message sent
		/// after location.
		/// </summary>
		private Byte[] _salt;

		private readonly IPEndPoint _listenerep;
		private readonly IPEndPoint _beacon;
		private readonly IPEndPoint _multicast;

		internal Boolean loggingEnabled;

		private Boolean _disposed;

		public FloatingLicenseMonitor(FloatingLimit parent)
		{
			_parent = parent;
			// All three endpoints use the parent's port, because the server answers a Locate by
			// connecting back to this port.
			_listenerep = new IPEndPoint(IPAddress.Any, parent.Port);
			_beacon = new IPEndPoint(IPAddress.Broadcast, parent.Port);
			_multicast = new IPEndPoint(new IPAddress(new Byte[] { 224, 224, 224, 224 }), parent.Port);
		}

		private void Dispose(Boolean disposing)
		{
			if (disposing)
			{
				// Stops the thread before the events are closed, since a closed handle would make
				// the thread's WaitOne or Set throw. Stop throws once _disposed is set, so the
				// flag is set last.
				this.Stop(1000);

				_continueCheck.Close();
				_checkSupended.Close();

				_disposed = true;
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		~FloatingLicenseMonitor()
		{
			// With disposing false nothing is released, so finalizing an undisposed monitor does
			// not stop its checking thread.
			this.Dispose(false);
		}

		public IPAddress ServerAddress
		{
			get { return (_psever != null) ? _psever.Address : null; }
		}

		/// <summary>
		/// Returns true at once if a server is already known. Returns false when both availability
		/// checks fail, on timeout, or when the reply is not a verified Welcome.
		/// </summary>
		public bool TryLocate(Int32 timeoutMilliseconds)
		{
			if (_disposed)
				throw new ObjectDisposedException("FloatingLicenseMonitor");

			if (!ArgumentChecker.IsAvailable(typeof(FloatingLimit)) && !ArgumentChecker.IsPurchasedEdition())
				return false;

			if (_psever != null)
				return true;

			// One timer covers the whole discovery, and each wait uses only its remaining
			// milliseconds, so time spent on the loopback attempt shortens the later waits.
			TimeoutTimer w = new TimeoutTimer(timeoutMilliseconds);
			IPEndPoint serverendpoint = null;
			IAsyncResult result = null;
			NetworkMessage message = new NetworkMessage(NetworkMessageCommand.Locate);
			message.Values["IsolationKey"] = _parent.GetIsolationKey();
			// Serialized once with no salt and reused for the loopback send, the multicast and the
			// broadcast.
			Byte[] buffer = message.GetBytes(null);

			// Cleared so the finally block can tell success from failure by whether _psever was
			// set.
			_psever = null;
			try
			{
				using (Socket beacon = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
				{
					beacon.Blocking = true;

					using (Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
					{
						try
						{
							listener.Blocking = true;
							try
							{
								// Binding fails with AddressAlreadyInUse when something on this
								// machine already holds the port; that case is handled by sending
								// the request straight to it over loopback.
								listener.Bind(_listenerep);
								listener.Listen(1);
							}
							catch (SocketException x)
							{
								if (x.SocketErrorCode == SocketError.AddressAlreadyInUse)
								{
									using (Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
									{
										try
										{
											client.Blocking = true;
											client.Connect(new IPEndPoint(IPAddress.Loopback, _parent.Port));
											serverendpoint = client.RemoteEndPoint as IPEndPoint;

											client.Send(buffer);

											// A single receive into 512 bytes is parsed as the
											// whole reply.
											Byte[] buffer2 = new Byte[512];
											result = client.BeginReceive(buffer2, 0, buffer2.Length, SocketFlags.None, null, null);
											if (!result.AsyncWaitHandle.WaitOne(w.RemainingMs, false))
												return false;
											client.EndReceive(result);

											NetworkMessage response = NetworkMessage.FromBytes(buffer2, null);
											CloseSocket(client);
											// Only a Welcome whose RSA signature verifies is
											// accepted; its Data is kept as the salt.
											if (serverendpoint != null && response.Command == NetworkMessageCommand.Welcome && VerifyMessage(response))
											{
												_salt = response.Data;
												_psever = new IPEndPoint(serverendpoint.Address, _parent.Port);

												return true;
											}
											else
												return false;
										}
										catch (Exception x2)
										{
											this.OnLicenseError("E_UnexpectedValidate", _parent, x2, ErrorSeverity.Low);

											// Every error is reported first. Non-socket errors and
											// socket errors outside the five listed codes are
											// rethrown; for the listed codes, control leaves the
											// catch and continues with the multicast discovery
											// below.
											SocketException x3 = x2 as SocketException;
											if (x3 == null)
												throw;
											switch (x3.SocketErrorCode)
											{
												case SocketError.NetworkUnreachable:
												case SocketError.ConnectionReset:
												case SocketError.TimedOut:
												case SocketError.ConnectionRefused:
												case SocketError.HostUnreachable:
													break;
												default:
													throw;
											}
										}
									}
								}
								else
								{
									this.OnLicenseError("E_UnexpectedValidate", _parent, x, ErrorSeverity.Low);
									throw;
								}
							}

							// A TTL of 1 keeps the multicast on the local subnet. Broadcast is
							// enabled here so the later SendTo to the broadcast endpoint is
							// allowed.
							beacon.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
							beacon.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
							beacon.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
							beacon.SendTo(buffer, _multicast);

							if (w.IsExpired)
								return false;

							// Waits for the server to connect back to the listener after the
							// multicast.
							result = listener.BeginAccept(null, null);
							if (!result.AsyncWaitHandle.WaitOne(w.RemainingMs, false))
							{
								if (w.IsExpired)
									return false;

								// Reached when the wait ended without a connection while the timer
								// still had time left. The timer then restarts with the full
								// timeout and the request is repeated by broadcast.
								w = new TimeoutTimer(timeoutMilliseconds);
								beacon.SendTo(buffer, _beacon);

								result = listener.BeginAccept(null, null);
								if (!result.AsyncWaitHandle.WaitOne(w.RemainingMs, false))
									return false;
							}

							// The accepted connection comes from the server, and its remote
							// address, not anything in the message, decides the server address.
							using (Socket handler = listener.EndAccept(result))
							{
								try
								{
									handler.Blocking = true;
									serverendpoint = handler.RemoteEndPoint as IPEndPoint;

									Byte[] buffer2 = new Byte[512];
									result = handler.BeginReceive(buffer2, 0, buffer2.Length, SocketFlags.None, null, null);
									if (!result.AsyncWaitHandle.WaitOne(w.RemainingMs, false))
										return false;
									handler.EndReceive(result);
									NetworkMessage response = NetworkMessage.FromBytes(buffer2, null);
									if (serverendpoint != null && response.Command == NetworkMessageCommand.Welcome && VerifyMessage(response))
									{
										_salt = response.Data;
										_psever = new IPEndPoint(serverendpoint.Address, _parent.Port);
										
										return true;
									}
								}
								finally
								{
									CloseSocket(handler);
								}
							}
						}
						finally
						{
							CloseSocket(listener);
						}
					}
				}
			}
			finally
			{
				// Raises Failure once for any unsuccessful exit, including early returns and
				// exceptions thrown inside the try.
				if (_psever == null)
					OnFailure(new MessageEventArgs(NetworkMessageCommand.Locate, ReleaseStep.Error));
			}
			return _psever != null;
		}

		/// <summary>
		/// Passes the error to each context of the license that has errors enabled, holding the
		/// validator's shared lock while doing so.
		/// </summary>
		private void OnLicenseError(String messageId, object errorSource, Exception exception, ErrorSeverity severity, params Object[] messageStringArgs)
		{
			lock (LicenseValidator.SyncRoot)
			{
				foreach (LicenseContext context in _parent.License.Contexts)
				{
					if (context.Options.EnableErrors)
						context.OnError(messageId, errorSource, exception, severity, messageStringArgs);
				}
			}
		}

		/// <summary>
		/// Re-serializes the message with Checksum cleared and no salt, so the bytes checked are
		/// the message without its signature. Checksum stays null on the message afterwards.
		/// </summary>
		private static Boolean VerifyMessage(NetworkMessage m)
		{
			Byte[] c = m.Checksum;
			m.Checksum = null;
			using (RSACryptoServiceProvider provider = GetRsa())
			{
				bool x = VerifyBuffer(provider, m.GetBytes(null), c);
				return x;
			}
		}

		/// <summary>
		/// Hashes with SHA-1 and verifies a PKCS#1 signature over that hash. On OS major versions
		/// below 5 the algorithm is passed by OID instead of by name.
		/// </summary>
		private static Boolean VerifyBuffer(RSACryptoServiceProvider csp, Byte[] value, Byte[] signature)
		{
			using (SHA1Managed sha1 = new SHA1Managed())
			{
				Byte[] hash = sha1.ComputeHash(value);

				bool x = csp.VerifyHash(hash, Environment.OSVersion.Version.Major >= 5 ? "SHA1" : CryptoConfig.MapNameToOID("SHA1"), signature);
				return x;
			}
		}

		/// <summary>
		/// Builds the public key from an embedded image's pixel bytes. UnmangleArray first reads a
		/// two-byte length and then that many modulus bytes, each continuing from the offset where
		/// the previous read stopped.
		/// </summary>
		private static RSACryptoServiceProvider GetRsa()
		{
			Byte[] modulus;

			using (MemoryStream ms = new MemoryStream(ImageResources.imageData01, false))
			{
				using (Bitmap image = Image.FromStream(ms) as Bitmap)
				{
					BitmapData bmpData = image.LockBits(new System.Drawing.Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
					Byte[] bmpBytes = new Byte[bmpData.Stride * bmpData.Height];
					System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, bmpBytes, 0, bmpBytes.Length);

					Byte[] lenBtes = new Byte[2];
					Int32 offset = UnmangleArray(lenBtes, bmpBytes, 0);
					// BitConverter reads the two length bytes in machine byte order.
					modulus = new Byte[BitConverter.ToInt16(lenBtes, 0)];
					offset = UnmangleArray(modulus, bmpBytes, offset);

					image.UnlockBits(bmpData);
				}
			}

			RSAParameters parameters = new RSAParameters();
			parameters.Modulus = modulus;

				// Bytes 1, 0, 1 in big-endian order give the public exponent 65537.
				Byte[] exponent = new Byte[3];
				exponent[0] = 1;
				exponent[2] = 1;

			parameters.Exponent = exponent;

			return GetRSACryptoServiceProvider(parameters);
		}

		/// <summary>
		/// Tries the named provider first and lets its error surface only at the end. It then
		/// tries, in order, the default provider, the machine key store with and without the
		/// provider name, and the named container with and without the machine key store. The first
		/// that imports is returned; if none does, SecureLicenseException is thrown wrapping the
		/// first error.
		/// </summary>
		private static RSACryptoServiceProvider GetRSACryptoServiceProvider(RSAParameters parameters)
		{
			CspParameters cp = new CspParameters(ProvRsaFull, "Microsoft Enhanced Cryptographic Provider v1.0", null);
			try
			{
				return CreateRSACryptoServiceProvider(ref parameters, cp, true);
			}
			catch (Exception x)
			{
				cp.ProviderName = null;
				RSACryptoServiceProvider retval = CreateRSACryptoServiceProvider(ref parameters, cp, false);
				if (retval != null)
					return retval;

				cp.Flags = CspProviderFlags.UseMachineKeyStore;
				cp.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";
				retval = CreateRSACryptoServiceProvider(ref parameters, cp, false);
				if (retval != null)
					return retval;

				cp.Flags = CspProviderFlags.UseMachineKeyStore;
				cp.ProviderName = null;
				retval = CreateRSACryptoServiceProvider(ref parameters, cp, false);
				if (retval != null)
					return retval;

				cp.Flags = CspProviderFlags.NoFlags;
				cp.KeyContainerName = "DLX_v3";
				cp.ProviderName = null;
				retval = CreateRSACryptoServiceProvider(ref parameters, cp, false);
				if (retval != null)
					return retval;

				cp.Flags = CspProviderFlags.UseMachineKeyStore;
				cp.KeyContainerName = "DLX_v3";
				retval = CreateRSACryptoServiceProvider(ref parameters, cp, false);
				if (retval != null)
					return retval;

				throw new SecureLicenseException("E_RSADenied", x);
			}
		}

		/// <summary>
		/// The 384-bit size only creates the provider, because ImportParameters replaces the key.
		/// PersistKeyInCsp is set to false so the key is not kept in the container, and a failure
		/// to set it is ignored. When throwWhenFailed is false, failures return null instead of
		/// throwing.
		/// </summary>
		private static RSACryptoServiceProvider CreateRSACryptoServiceProvider(ref RSAParameters parameters, CspParameters cp, Boolean throwWhenFailed)
		{
			try
			{
				RSACryptoServiceProvider retval;
				retval = retval = new RSACryptoServiceProvider(384, cp);
				try
				{
					retval.PersistKeyInCsp = false;
				}
				catch { }
				retval.ImportParameters(parameters);
				return retval;
			}
			catch
			{
				if (throwWhenFailed)
					throw;
			}

			return null;
		}

		/// <summary>
		/// Rebuilds one byte from the lowest bit of eight stream bytes, least significant bit
		/// first. Indices with i % 4 == 3 are skipped; in 32bpp ARGB data these are the alpha
		/// bytes. Example: starting at i = 0 it reads indices 0,1,2,4,5,6,8,9 and leaves i at 10.
		/// </summary>
		private static Byte UnmangleByte(Byte[] stream, ref Int32 i)
		{
			Byte retval = 0;
			for (int j = 0; j < 8; j++)
			{
				if ((i % 4) == 3)
					i++;
				retval |= (Byte)(((Byte)(stream[i] & 1)) << j);
				i++;
			}
			return retval;
		}

		private static Int32 UnmangleArray(Byte[] lenBtes, Byte[] bmpBytes, Int32 offset)
		{
			for (int i = 0; i < lenBtes.Length; i++)
			{
				lenBtes[i] = UnmangleByte(bmpBytes, ref offset);
			}
			return offset;
		}

		/// <summary>
		/// Forgets any known server, then locates it again and requests use, with both steps
		/// sharing one timer. Example: a CheckTimeout of 5 gives 5000 ms in total. A failed locate
		/// returns Zeta.
		/// </summary>
		public ReleaseStep ValidateLicense()
		{
			this._psever = null;
			TimeoutTimer w = new TimeoutTimer(_parent.CheckTimeout * 1000);

			if (this.TryLocate(w.RemainingMs))
				return this.RequestUse(w.RemainingMs);

			return ReleaseStep.Zeta;
		}

		/// <summary>
		/// Sends the license id, the limit id and the saved license file as Data. With no located
		/// server it fails with Error and does not touch the network.
		/// </summary>
		public ReleaseStep RequestUse(Int32 timeoutMilliseconds)
		{
			if (_disposed)
				throw new ObjectDisposedException("FloatingLicenseMonitor");

			if (_psever != null)
			{
				NetworkMessage request = new NetworkMessage(NetworkMessageCommand.RequestUse);
				request.Values["LicenseId"] = _parent.License.LicenseId;
				request.Values["LimitId"] = _parent.LimitId;

				using (MemoryStream f = new MemoryStream())
				{
					_parent.License.LicenseFile.Save(f, false);
					request.Data = f.ToArray();
				}

				NetworkMessage response;
				return this.SendMessage(request, timeoutMilliseconds, out response);
			}
			else
			{
				return this.SendFailureMessage(NetworkMessageCommand.RequestUse, ReleaseStep.Error);
			}
		}

		public ReleaseStep ReportInUse(Int32 timeoutMilliseconds)
		{
			if (_disposed)
				throw new ObjectDisposedException("FloatingLicenseMonitor");

			NetworkMessage request = new NetworkMessage(NetworkMessageCommand.InUse);
			NetworkMessage response;
			return SendMessage(request, timeoutMilliseconds, out response);
		}

		/// <summary>
		/// Release takes two steps within one timer: the reply to ReleaseUse carries a ReflectSalt
		/// value, which is echoed back in ReleaseConfirm.
		/// </summary>
		public ReleaseStep ReleaseUse(Int32 timeoutMilliseconds)
		{
			if (_disposed)
				throw new ObjectDisposedException("FloatingLicenseMonitor");

			if (!ArgumentChecker.IsAvailable(typeof(FloatingLimit)))
				return ReleaseStep.General;

			TimeoutTimer w = new TimeoutTimer(timeoutMilliseconds);

			NetworkMessage request = new NetworkMessage(NetworkMessageCommand.ReleaseUse);
			NetworkMessage response;
			ReleaseStep retval = SendMessage(request, w.RemainingMs, out response);
			if (retval != ReleaseStep.Successful)
				return retval;

			NetworkMessage releaseConfirm = new NetworkMessage(NetworkMessageCommand.ReleaseConfirm);
			releaseConfirm.Values["ReflectSalt"] = response.Values["ReflectSalt"];
			return SendMessage(releaseConfirm, w.RemainingMs, out response);
		}

		/// <summary>
		/// Opens a new TCP connection per message and reads a length-prefixed reply. Success needs
		/// an encrypted reply that decrypts with _salt, echoes the sent Salt and has the command
		/// Allowed. Every other outcome goes through SendFailureMessage, and any unexpected
		/// exception ends in Zeta.
		/// </summary>
		private ReleaseStep SendMessage(NetworkMessage message, int timeoutMilliseconds, out NetworkMessage response)
		{
			if (_disposed)
				throw new ObjectDisposedException("FloatingLicenseMonitor");

			if (message == null)
				throw new ArgumentNullException("message");

			response = null;

			try
			{
				TimeoutTimer w = new TimeoutTimer(timeoutMilliseconds);
				if (_psever == null)
					return SendFailureMessage(message.Command, ReleaseStep.Error);

				Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				try
				{
					socket.Blocking = true;
					// The socket timeouts use the full timeout, while the waits below use only
					// what remains of it.
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeoutMilliseconds);
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeoutMilliseconds);
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, 1);
					socket.DontFragment = false;

					IAsyncResult result;
					try
					{
						result = socket.BeginConnect(_psever, null, null);

						if (!result.AsyncWaitHandle.WaitOne(w.RemainingMs, false))
							return SendFailureMessage(message.Command, ReleaseStep.Error);

						socket.EndConnect(result);
					}
					catch (SocketException x)
					{
						OnLicenseError("E_UnexpectedValidate", _parent, x, ErrorSeverity.Low);
						return SendFailureMessage(message.Command, ReleaseStep.Error);
					}

					if (w.IsExpired)
						return SendFailureMessage(message.Command, ReleaseStep.Timeout);

					// A fresh GUID per send lets the Salt check below match the reply to this
					// request. These values overwrite those from an earlier send of the same
					// object, as happens when CheckInUse reuses one message.
					message.Values["Salt"] = Guid.NewGuid().ToString();
					message.Values["IsolationKey"] = _parent.GetIsolationKey();
					message.Values["SerialNumber"] = _parent.License.SerialNumber;
					message.ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();

					Byte[] buffer = message.GetBytes(_salt);

					result = socket.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, null, null);

					if (!result.AsyncWaitHandle.WaitOne(w.RemainingMs, false))
						return SendFailureMessage(message.Command, ReleaseStep.Timeout);

					if (socket.EndSend(result) != buffer.Length)
						return SendFailureMessage(message.Command, ReleaseStep.Zeta);

					if (w.IsExpired)
						return SendFailureMessage(message.Command, ReleaseStep.Timeout);

					try
					{
						Byte[] responseCollector = new Byte[4096];
						using (MemoryStream responseStream = new MemoryStream(4096))
						{
							Boolean fstBlock = true;
							// The first limit is the buffer size. After the first block it is
							// replaced by the big-endian Int32 at offset 2, which is taken as the
							// total reply length. Example: if the first 100 bytes hold 300 there,
							// receiving continues until 300 bytes are collected.
							Int32 toret = responseCollector.Length;
							while (responseStream.Length < toret)
							{
								result = socket.BeginReceive(responseCollector, 0, responseCollector.Length, SocketFlags.None, null, null);

								if (!result.AsyncWaitHandle.WaitOne(w.RemainingMs, false))
									return SendFailureMessage(message.Command, ReleaseStep.Timeout);

								Int32 nRead = socket.EndReceive(result);
								// Zero bytes means the peer closed the connection before the full
								// reply arrived.
								if (nRead == 0)
									return SendFailureMessage(message.Command, ReleaseStep.Zeta);
								responseStream.Write(responseCollector, 0, nRead);

								if (fstBlock)
								{
									fstBlock = false;
									toret = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(responseCollector, 2));
								}
							}

							responseStream.Position = 0;
							response = NetworkMessage.FromStream(responseStream, null);
							this.CloseSocket(socket);
						}
					}
					catch (Exception x)
					{
						this.OnLicenseError("E_UnexpectedValidate", _parent, x, ErrorSeverity.Low);
						return SendFailureMessage(message.Command, ReleaseStep.Zeta);
					}

					// An unencrypted reply is accepted only as a Reconnect, and that still has to
					// pass the signature check in ProcessReconnectMessage.
					if (!response.IsEncrypted)
					{
						if (response.Command == NetworkMessageCommand.Reconnect)
							return ProcessReconnectMessage(message, response);

						return SendFailureMessage(message.Command, ReleaseStep.ProtocolError);
					}

					try
					{
						response = response.Unencrypt(_salt);
					}
					catch
					{
						// When decryption fails, the undecrypted reply is still checked for a
						// Reconnect command.
						if (response.Command == NetworkMessageCommand.Reconnect)
							return ProcessReconnectMessage(message, response);

						return SendFailureMessage(message.Command, ReleaseStep.ProtocolError);
					}

					// A Salt different from the one sent rejects the reply. A missing Salt passes
					// this check, but Allowed then fails with Zeta.
					if ((response.Values["Salt"] != null) && (response.Values["Salt"] != message.Values["Salt"]))
						return SendFailureMessage(message.Command, ReleaseStep.ProtocolError);

					switch (response.Command)
					{
						case NetworkMessageCommand.Allowed:
							if (response.Values["Salt"] != null)
								return ReleaseStep.Successful;
							else
								return SendFailureMessage(response.Command, ReleaseStep.Zeta);
						case NetworkMessageCommand.Reconnect:
							return this.ProcessReconnectMessage(message, response);
						case NetworkMessageCommand.NotManaged:
							return SendFailureMessage(message.Command, ReleaseStep.ProtocolError);
						default:
							return SendFailureMessage(message.Command, ReleaseStep.General);
					}
				}
				finally
				{
					this.CloseSocket(socket);
				}
			}
			catch (Exception)
			{
			}
			// Reached only when an exception skipped every return above; the socket has already
			// been closed by the finally.
			return SendFailureMessage(message.Command, ReleaseStep.Zeta);
		}

		/// <summary>
		/// A signed Reconnect clears _psever so the next ValidateLicense locates the server again,
		/// and returns Eta. An unsigned one returns Zeta and keeps the current server.
		/// </summary>
		private ReleaseStep ProcessReconnectMessage(NetworkMessage originalMessage, NetworkMessage responseMessage)
		{
			if (!VerifyMessage(responseMessage))
				return SendFailureMessage(originalMessage.Command, ReleaseStep.Zeta);

			_psever = null;
			return SendFailureMessage(originalMessage.Command, ReleaseStep.Eta);
		}

		private ReleaseStep SendFailureMessage(NetworkMessageCommand command, ReleaseStep retval)
		{
			OnFailure(new MessageEventArgs(command, retval));
			return retval;
		}

		/// <summary>
		/// Shuts down sending, drains incoming data until the peer closes, then shuts down
		/// receiving and closes. A reset during the send shutdown is ignored; any other error is
		/// reported to the contexts rather than thrown.
		/// </summary>
		private void CloseSocket(Socket socket)
		{
			if (socket == null)
				return;

			try
			{
				if (socket.Connected)
				{
					try
					{
						socket.Shutdown(SocketShutdown.Send);
					}
					catch (SocketException x)
					{
						if (x.SocketErrorCode != SocketError.ConnectionReset)
							throw;
					}

					if (socket.Connected)
					{
						Byte[] i = new Byte[1024];
						while (socket.Receive(i) > 0) ;
					}
					socket.Shutdown(SocketShutdown.Receive);
				}

				socket.Close();
			}
			catch (Exception x)
			{
				this.OnLicenseError("E_UnexpectedValidate", _parent, x, ErrorSeverity.Low);
			}
		}

		/// <summary>
		/// Starts at most one checking thread, because the lock and the null check prevent a second
		/// while one runs. _continueCheck is reset so a stop signal from an earlier run does not
		/// end the new thread.
		/// </summary>
		internal void Start()
		{
			if (_disposed)
				throw new ObjectDisposedException("FloatingLicenseMonitor");

			ArgumentChecker.IsAvailable(typeof(FloatingLimit));

			lock (LicenseValidator.MonitorSyncRoot)
			{
				if (_checkingThread == null)
				{
					_checkingThread = new Thread(new ThreadStart(this.CheckFloatingLicense));
					_checkingThread.IsBackground = true;
					_checkingThread.Start();

					_continueCheck.Reset(); 
				}
			}
		}

		/// <summary>
		/// Each round waits one interval and then sends InUse, retrying every second within the
		/// next interval until CheckInUse succeeds or the server is lost. The loop ends on a stop
		/// signal, on an interval without success, or when _psever becomes null; only the last two
		/// raise OnCheckingValidation.
		/// </summary>
		private void CheckFloatingLicense()
		{
			_checkSupended.Reset();
			TimeoutTimer w;
			NetworkMessage m;
			Boolean stopped = false;
			// The interval is at least 1000 ms. Example: a RemoteUseTimeout of 0 gives 1000, and
			// 30 gives 30000.
			int interval = Math.Max(1000, _parent.RemoteUseTimeout * 1000);
			do
			{
				if (_continueCheck.WaitOne(interval, false))
				{
					stopped = true;
					break;
				}

				w = new TimeoutTimer(interval);
				m = new NetworkMessage(NetworkMessageCommand.InUse);
				while (!w.IsExpired && !this.CheckInUse(m) && (_psever != null))
					Thread.Sleep(1000);
			}
			while (!w.IsExpired && _psever != null);

			if (!stopped)
				LicenseValidator.OnCheckingValidation(null, new StatusEventArgs(_parent.License, null, null));

			// Clearing _checkingThread lets Start create a new thread later. _checkSupended is set
			// afterwards, so Stop's wait ends only after the clear.
			lock (LicenseValidator.MonitorSyncRoot)
			{
				_checkingThread = null;
			}

			_checkSupended.Set();
		}

		/// <summary>
		/// Returns true on Successful. On Error or Eta it runs ValidateLicense once and, if that
		/// succeeds, sends the message again; a second failure or any other result returns false.
		/// Exceptions are logged only when loggingEnabled is set and a current context exists.
		/// </summary>
		private Boolean CheckInUse(NetworkMessage m)
		{
			NetworkMessage response;
			try
			{
				Boolean hasRetried = false;
				do
				{
					switch (this.SendMessage(m, _parent.CheckTimeout * 1000, out response))
					{
						case ReleaseStep.Successful:
							return true;
						case ReleaseStep.Error:
						case ReleaseStep.Eta:
							if ((this.ValidateLicense() == ReleaseStep.Successful) && (!hasRetried))
								hasRetried= true;
							else
								return false;
							break;
						default:
							return false;
					}
				}
				while (true);
			}
			catch(Exception x)
			{
				if (this.loggingEnabled && LicenseContext.Current != null)
					LicenseContext.Current.OnError("E_UnexpectedValidate", _parent, x, ErrorSeverity.Low);
			}
			return false;
		}

		/// <summary>
		/// Signals the thread and waits up to timeout ms for it to set _checkSupended. If it does
		/// not, the thread is aborted, and any exception from the abort is ignored.
		/// </summary>
		internal void Stop(Int32 timeout)
		{
			if (_disposed)
				throw new ObjectDisposedException("FloatingLicenseMonitor");

			if (_checkingThread != null)
			{
				_continueCheck.Set();
				if ((_checkingThread != null) && !_checkSupended.WaitOne(timeout, false))
				{
					try
					{
						_checkingThread.Abort();
					}
					catch { }
				}
			}
		}
	}

	/// <summary>
	/// Measures a deadline from construction using DateTime.Now. A timeout of -1 means no deadline,
	/// matching the infinite timeout that WaitOne accepts.
	/// </summary>
	internal sealed class TimeoutTimer
	{
		private DateTime init;
		private Int32 timeout;

		public TimeoutTimer(Int32 timeoutMilliseconds)
		{
			this.timeout = timeoutMilliseconds;
			this.init = DateTime.Now;
		}

		public Boolean IsExpired
		{
			get
			{
				// Never expired for -1; otherwise expired once the remaining time reaches 0.
				return (timeout != -1) && (this.RemainingMs == 0);
			}
		}

		public Int32 RemainingMs
		{
			get
			{
				if (timeout == -1)
					return -1;

				DateTime now = DateTime.Now;
				TimeSpan ellapsed = now - init;
				// Clamped at 0. Example: a timeout of 5000 with 1200 ms elapsed gives 3800, and
				// after 6000 ms it gives 0.
				Int32 remanent = timeout - (Int32)ellapsed.TotalMilliseconds;
				return (remanent < 0) ? 0 : remanent;
			}
		}
	}
}
