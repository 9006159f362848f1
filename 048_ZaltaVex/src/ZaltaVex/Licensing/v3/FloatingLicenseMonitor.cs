/*
 * Client side of a floating-license protocol: it finds a license server on the local network,
 * checks out and renews a lease over TCP, and keeps renewing from a background thread.
 * TryLocateServer first tries a loopback connection if binding the listening port fails with error
 * code 10048. Otherwise it sends a Discover message by multicast and then broadcast, and waits for
 * a connection back. A signed DiscoverReply supplies the session key and the server address.
 * SendMessage uses that endpoint and key for every Renew, CheckIn and Probe exchange, and a
 * verified Revoke clears the endpoint.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Discovery state is kept per instance: serverEndPoint and sessionKey are written by discovery
	/// and revoke handling and read by every send, with no lock around them.
	/// </summary>
	internal sealed class FloatingLicenseMonitor : IDisposable
	{
		private readonly FloatingLimit limit;
		/// <summary>
		/// Set by Stop to end the wait loop in WatchServer; reset when StartWatcher starts a
		/// thread.
		/// </summary>
		private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
		/// <summary>
		/// Reset when WatchServer begins and set as its last step, so Stop can wait for the thread
		/// to finish.
		/// </summary>
		private readonly ManualResetEvent stoppedEvent = new ManualResetEvent(false);
		private Thread watcherThread;
		/// <summary>
		/// Null until discovery succeeds, and cleared again by Checkout and by a verified revoke;
		/// sends are refused while it is null.
		/// </summary>
		private IPEndPoint serverEndPoint;
		/// <summary>
		/// Payload of the verified DiscoverReply; SendMessage uses it to encrypt requests and
		/// decrypt replies.
		/// </summary>
		private byte[] sessionKey;
		private readonly IPEndPoint listenEndPoint;
		private readonly IPEndPoint broadcastEndPoint;
		private readonly IPEndPoint multicastEndPoint;
		/// <summary>
		/// Gates only the exception report in SendHeartbeat; ReportError relies on each context's
		/// own ReportErrors option instead.
		/// </summary>
		internal bool reportErrors = false;
		private bool disposed = false;

		public event FailureHandler Failure;

		private void OnFailure(FailureEventArgs args)
		{
			if (this.Failure != null)
			{
				this.Failure(this, args);
			}
		}

		/// <summary>
		/// The listen endpoint accepts on any interface, while the broadcast and multicast
		/// endpoints target the same limit.Port.
		/// </summary>
		public FloatingLicenseMonitor(FloatingLimit limit)
		{
			this.limit = limit;
			this.listenEndPoint = new IPEndPoint(IPAddress.Any, limit.Port);
			this.broadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, (int)limit.Port);
			unchecked
			{
				this.multicastEndPoint = new IPEndPoint(new IPAddress((long)((uint)-522133280)), (int)limit.Port);
			}
		}

		/// <summary>
		/// Only the explicit Dispose path does work; the finalizer passes false and returns at
		/// once. Stop gets one second to end the watcher before the events are closed, and disposed
		/// is set last so a repeat call returns early.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!disposing || this.disposed)
			{
				return;
			}
			int timeout = 1000;
			this.Stop(timeout);
			this.stopEvent.Close();
			this.stoppedEvent.Close();
			this.disposed = true;
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		~FloatingLicenseMonitor()
		{
			this.Dispose(false);
		}

		public IPAddress ServerAddress
		{
			get
			{
				if (this.serverEndPoint != null)
				{
					return this.serverEndPoint.Address;
				}
				return null;
			}
		}

		/// <summary>
		/// Returns true at once if a server is already known; otherwise discovery spends up to
		/// timeout ms, where -1 means no limit. Every path that ends without a server endpoint
		/// raises a Discover/ConnectionFailed failure from the outer finally block.
		/// </summary>
		public bool TryLocateServer(int timeout)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			}
			// A caller that fails both guard checks gets false with no network traffic and no
			// Failure event, because this return comes before the try block.
			if (!LicenseGuard.IsCallerAssignableTo(typeof(FloatingLimit)) && !LicenseGuard.IsCallerDerived())
			{
				return false;
			}
			if (this.serverEndPoint != null)
			{
				return true;
			}
			Deadline deadline = new Deadline(timeout);
			IPEndPoint iPEndPoint = null;
			IAsyncResult asyncResult = null;
			NetworkMessage networkMessage = new NetworkMessage(MessageType.Discover);
			networkMessage.Values["IsolationKey"] = this.limit.ResolveIsolationKey();
			// The Discover request is serialized once, without a key, and the same bytes are
			// reused for the loopback, multicast and broadcast sends.
			byte[] requestBytes = networkMessage.ToBytes(null);
			this.serverEndPoint = null;
			try
			{
				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
				{
					socket.Blocking = true;
					using (Socket socket2 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
					{
						try
						{
							socket2.Blocking = true;
							try
							{
								// Replies to discovery are taken as inbound connections accepted
								// on this socket, so the accept below needs this bind and listen
								// to succeed.
								socket2.Bind(this.listenEndPoint);
								socket2.Listen(1);
							}
							catch (SocketException ex)
							{
								// Only error code 10048 leads to the loopback attempt; any other
								// bind failure is reported and rethrown, ending discovery with a
								// failure event.
								if (ex.ErrorCode != 10048)
								{
									this.ReportError("E_UnexpectedValidate", this.limit, ex, ErrorSeverity.Low);
									throw;
								}
								using (Socket socket3 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
								{
									try
									{
										socket3.Blocking = true;
										// Asks whatever listens on the same port on loopback
										// directly; the reply is read into a 512-byte buffer.
										socket3.Connect(new IPEndPoint(IPAddress.Loopback, (int)this.limit.Port));
										iPEndPoint = (socket3.RemoteEndPoint as IPEndPoint);
										socket3.Send(requestBytes);
										byte[] array = new byte[512];
										asyncResult = socket3.BeginReceive(array, 0, array.Length, SocketFlags.None, null, null);
										// On timeout this returns false, and the outer finally
										// then raises the failure event.
										if (!asyncResult.AsyncWaitHandle.WaitOne(deadline.RemainingMilliseconds, false))
										{
											return false;
										}
										socket3.EndReceive(asyncResult);
										NetworkMessage networkMessage2 = NetworkMessage.FromBytes(array, null);
										this.CloseSocket(socket3);
										// The reply must be a DiscoverReply with a valid server
										// signature; its payload becomes the session key and the
										// loopback peer's address becomes the server.
										if (iPEndPoint == null || networkMessage2.MessageType != MessageType.DiscoverReply || !VerifySignature(networkMessage2))
										{
											return false;
										}
										this.sessionKey = networkMessage2.Payload;
										this.serverEndPoint = new IPEndPoint(iPEndPoint.Address, (int)this.limit.Port);
										return true;
									}
									catch (Exception ex2)
									{
										this.ReportError("E_UnexpectedValidate", this.limit, ex2, ErrorSeverity.Low);
										SocketException ex3 = ex2 as SocketException;
										if (!(ex2 is SocketException))
										{
											throw;
										}
										int errorCode = ex3.ErrorCode;
										// For these socket error codes the exception is swallowed
										// and execution continues with the multicast and broadcast
										// sends below; any other exception is rethrown.
										if (errorCode != 10051 && errorCode != 10054 && errorCode != 10060 && errorCode != 10061 && errorCode != 10065)
										{
											throw;
										}
									}
								}
							}
							// Time-to-live 1 keeps the multicast on the local segment, and the
							// Broadcast option is required for the later broadcast send.
							socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
							socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
							socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
							socket.SendTo(requestBytes, this.multicastEndPoint);
							// Multicast goes first; if the deadline is already spent, the
							// broadcast is never tried.
							if (deadline.IsExpired)
							{
								return false;
							}
							asyncResult = socket2.BeginAccept(null, null);
							// The broadcast fallback runs with a fresh Deadline of the full
							// timeout only when this wait fails while the deadline still reports
							// time left.
							if (!asyncResult.AsyncWaitHandle.WaitOne(deadline.RemainingMilliseconds, false))
							{
								if (deadline.IsExpired)
								{
									return false;
								}
								deadline = new Deadline(timeout);
								socket.SendTo(requestBytes, this.broadcastEndPoint);
								asyncResult = socket2.BeginAccept(null, null);
								if (!asyncResult.AsyncWaitHandle.WaitOne(deadline.RemainingMilliseconds, false))
								{
									return false;
								}
							}
							// The peer of the accepted connection becomes the server, but its port
							// is replaced by limit.Port for the later TCP requests.
							using (Socket socket4 = socket2.EndAccept(asyncResult))
							{
								try
								{
									socket4.Blocking = true;
									iPEndPoint = (socket4.RemoteEndPoint as IPEndPoint);
									byte[] array2 = new byte[512];
									asyncResult = socket4.BeginReceive(array2, 0, array2.Length, SocketFlags.None, null, null);
									if (!asyncResult.AsyncWaitHandle.WaitOne(deadline.RemainingMilliseconds, false))
									{
										return false;
									}
									socket4.EndReceive(asyncResult);
									NetworkMessage networkMessage3 = NetworkMessage.FromBytes(array2, null);
									// A wrong or unverified reply falls out of the using blocks,
									// and the method ends with false and a failure event.
									if (iPEndPoint != null && networkMessage3.MessageType == MessageType.DiscoverReply && VerifySignature(networkMessage3))
									{
										this.sessionKey = networkMessage3.Payload;
										this.serverEndPoint = new IPEndPoint(iPEndPoint.Address, (int)this.limit.Port);
										return true;
									}
								}
								finally
								{
									this.CloseSocket(socket4);
								}
							}
						}
						finally
						{
							this.CloseSocket(socket2);
						}
					}
				}
			}
			finally
			{
				// serverEndPoint was cleared before the try block, so null here means every path
				// failed, including ones that threw.
				if (this.serverEndPoint == null)
				{
					this.OnFailure(new FailureEventArgs(MessageType.Discover, MonitorStatus.ConnectionFailed));
				}
			}
			return this.serverEndPoint != null;
		}

		/// <summary>
		/// Forwards to each context of the limit's license whose options enable error reporting,
		/// holding the provider's shared syncLock while the contexts are enumerated.
		/// </summary>
		private void ReportError(string key, object source, Exception exception, ErrorSeverity severity, params object[] args)
		{
			object obj = SecureLicenseProvider.syncLock;
			lock (obj)
			{
				foreach (SecureLicenseContext current in this.limit.License.Contexts)
				{
					if (current.Options.ReportErrors)
					{
						current.ReportError(key, source, exception, severity, args);
					}
				}
			}
		}

		/// <summary>
		/// Nulls the Signature field and re-serializes without a key, so the signed bytes are the
		/// message with no signature. The stored signature is then checked against the embedded
		/// server key. The message keeps its signature removed afterwards.
		/// </summary>
		private static bool VerifySignature(NetworkMessage message)
		{
			byte[] array = message.Signature;
			message.Signature = null;
			RSACryptoServiceProvider rSACryptoServiceProvider = LoadServerKey();
			bool result;
			try
			{
				result = VerifyData(rSACryptoServiceProvider, message.ToBytes(null), array);
			}
			finally
			{
				if (rSACryptoServiceProvider != null)
				{
					rSACryptoServiceProvider.Dispose();
				}
			}
			return result;
		}

		private static bool VerifyData(RSACryptoServiceProvider provider, byte[] data, byte[] signature)
		{
			bool result;
			// Hashes the bytes with SHA-1 and verifies that hash. The algorithm is passed by name
			// on OS major version 5 or later and by the dotted identifier string otherwise.
			using (SHA1Managed sHA1Managed = new SHA1Managed())
			{
				byte[] rgbHash = sHA1Managed.ComputeHash(data);
				result = provider.VerifyHash(rgbHash, (Environment.OSVersion.Version.Major >= 5) ? "SHA1" : "1.3.14.3.2.26", signature);
			}
			return result;
		}

		/// <summary>
		/// The RSA modulus is carried in the low bits of the pixel bytes of an embedded image. The
		/// first two hidden bytes give its length as an Int16 through BitConverter, and that many
		/// bytes follow from where the length ended. The exponent is a fixed three-byte array.
		/// </summary>
		private static RSACryptoServiceProvider LoadServerKey()
		{
			byte[] array;
			using (MemoryStream memoryStream = new MemoryStream(ResourceImages.EmbeddedImage01Data, false))
			{
				using (Bitmap bitmap = Image.FromStream(memoryStream) as Bitmap)
				{
					// Locking as 32-bit ARGB gives four bytes per pixel in a row with no padding,
					// which is the layout the skip of every byte with index % 4 == 3 in
					// ReadHiddenByte relies on.
					BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
					byte[] array2 = new byte[bitmapData.Stride * bitmapData.Height];
					Marshal.Copy(bitmapData.Scan0, array2, 0, array2.Length);
					byte[] array3 = new byte[2];
					int num = ReadHiddenBytes(array3, array2, 0);
					array = new byte[(int)BitConverter.ToInt16(array3, 0)];
					ReadHiddenBytes(array, array2, num);
					bitmap.UnlockBits(bitmapData);
				}
			}
			return CreateRsaProvider(new RSAParameters
			{
				Modulus = array,
				Exponent = new byte[]
				{
					1,
					0,
					1
				}
			});
		}

		/// <summary>
		/// The first attempt uses the named provider and lets errors escape; if it throws, a fixed
		/// chain of fallbacks follows: the default provider, then the machine key store with the
		/// named and then the default provider, then the DLX_v3 container in the user and then the
		/// machine store. The first provider that imports the key is returned; if all fail,
		/// E_RSADenied wraps the first exception.
		/// </summary>
		private static RSACryptoServiceProvider CreateRsaProvider(RSAParameters parameters)
		{
			CspParameters cspParameters = new CspParameters(1, "Microsoft Enhanced Cryptographic Provider v1.0", null);
			RSACryptoServiceProvider result;
			try
			{
				result = TryCreateRsaProvider(ref parameters, cspParameters, true);
			}
			catch (Exception innerException)
			{
				cspParameters.ProviderName = null;
				RSACryptoServiceProvider rSACryptoServiceProvider = TryCreateRsaProvider(ref parameters, cspParameters, false);
				if (rSACryptoServiceProvider == null)
				{
					cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
					cspParameters.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";
					rSACryptoServiceProvider = TryCreateRsaProvider(ref parameters, cspParameters, false);
					if (rSACryptoServiceProvider == null)
					{
						cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
						cspParameters.ProviderName = null;
						rSACryptoServiceProvider = TryCreateRsaProvider(ref parameters, cspParameters, false);
						if (rSACryptoServiceProvider == null)
						{
							cspParameters.Flags = CspProviderFlags.NoFlags;
							cspParameters.KeyContainerName = "DLX_v3";
							cspParameters.ProviderName = null;
							rSACryptoServiceProvider = TryCreateRsaProvider(ref parameters, cspParameters, false);
							if (rSACryptoServiceProvider == null)
							{
								cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
								cspParameters.KeyContainerName = "DLX_v3";
								rSACryptoServiceProvider = TryCreateRsaProvider(ref parameters, cspParameters, false);
							}
						}
					}
				}
				if (rSACryptoServiceProvider == null)
				{
					throw new SecureLicenseException("E_RSADenied", innerException);
				}
				result = rSACryptoServiceProvider;
			}
			return result;
		}

		private static RSACryptoServiceProvider TryCreateRsaProvider(ref RSAParameters parameters, CspParameters cspParameters, bool throwOnError)
		{
			RSACryptoServiceProvider result;
			try
			{
				// ImportParameters below loads the embedded public key into this provider,
				// whatever the 384 requested here.
				RSACryptoServiceProvider rSACryptoServiceProvider = new RSACryptoServiceProvider(384, cspParameters);
				try
				{
					// A failure to turn off persistence is ignored so that it never blocks
					// creation.
					rSACryptoServiceProvider.PersistKeyInCsp = false;
				}
				catch
				{
				}
				rSACryptoServiceProvider.ImportParameters(parameters);
				result = rSACryptoServiceProvider;
			}
			catch
			{
				if (throwOnError)
				{
					throw;
				}
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Builds one byte from the lowest bit of eight pixel bytes, least significant bit first,
		/// skipping each byte whose index % 4 is 3. Starting at 0 it reads bytes 0, 1, 2, 4, 5, 6,
		/// 8 and 9 and leaves index at 10.
		/// </summary>
		private static byte ReadHiddenByte(byte[] pixels, ref int index)
		{
			byte b = 0;
			for (int i = 0; i < 8; i++)
			{
				if (index % 4 == 3)
				{
					index++;
				}
				b |= (byte)((pixels[index] & 1) << i);
				index++;
			}
			return b;
		}

		/// <summary>
		/// Fills target in order and returns the index after the last bit read, so the next call
		/// continues from there; after the two-byte length read from 0 that index is 21.
		/// </summary>
		private static int ReadHiddenBytes(byte[] target, byte[] pixels, int index)
		{
			for (int i = 0; i < target.Length; i++)
			{
				target[i] = ReadHiddenByte(pixels, ref index);
			}
			return index;
		}

		/// <summary>
		/// Forgets any known server and rediscovers it, with one budget of CheckTimeout seconds
		/// shared by discovery and the first renew: with CheckTimeout 10 and discovery taking 4000
		/// ms, the renew gets about 6000 ms.
		/// </summary>
		public MonitorStatus Checkout()
		{
			this.serverEndPoint = null;
			Deadline deadline = new Deadline(this.limit.CheckTimeout * 1000);
			if (this.TryLocateServer(deadline.RemainingMilliseconds))
			{
				return this.RenewLease(deadline.RemainingMilliseconds);
			}
			return MonitorStatus.ConnectionFailed;
		}

		/// <summary>
		/// Sends the license and limit ids with the license's saved Values as payload. The reply is
		/// discarded; only the status from SendMessage counts.
		/// </summary>
		public MonitorStatus RenewLease(int timeout)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			}
			if (this.serverEndPoint == null)
			{
				return this.RaiseStatus(MessageType.Renew, MonitorStatus.ConnectionFailed);
			}
			NetworkMessage networkMessage = new NetworkMessage(MessageType.Renew);
			networkMessage.Values["LicenseId"] = this.limit.License.LicenseId;
			networkMessage.Values["LimitId"] = this.limit.Id;
			using (MemoryStream memoryStream = new MemoryStream())
			{
				this.limit.License.Values.Save(memoryStream, false);
				networkMessage.Payload = memoryStream.ToArray();
			}
			NetworkMessage networkMessage2;
			return this.SendMessage(networkMessage, timeout, out networkMessage2);
		}

		/// <summary>
		/// Sends a bare CheckIn; SendMessage adds the salt, isolation key, serial number and
		/// process id, and also handles the case of no known server.
		/// </summary>
		public MonitorStatus ReleaseLicense(int timeout)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			}
			NetworkMessage message = new NetworkMessage(MessageType.CheckIn);
			NetworkMessage networkMessage;
			return this.SendMessage(message, timeout, out networkMessage);
		}

		/// <summary>
		/// Two-step exchange: the reply to a Probe supplies ReflectSalt, which is copied into a
		/// Discover sent in the time left on the same deadline.
		/// </summary>
		public MonitorStatus ProbeServer(int timeout)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			}
			// This check returns Invalid without raising a Failure event.
			if (!LicenseGuard.IsCallerAssignableTo(typeof(FloatingLimit)))
			{
				return MonitorStatus.Invalid;
			}
			Deadline deadline = new Deadline(timeout);
			NetworkMessage message = new NetworkMessage(MessageType.Probe);
			NetworkMessage networkMessage;
			MonitorStatus status = this.SendMessage(message, deadline.RemainingMilliseconds, out networkMessage);
			if (status != MonitorStatus.Success)
			{
				return status;
			}
			NetworkMessage networkMessage2 = new NetworkMessage(MessageType.Discover);
			networkMessage2.Values["ReflectSalt"] = networkMessage.Values["ReflectSalt"];
			return this.SendMessage(networkMessage2, deadline.RemainingMilliseconds, out networkMessage);
		}

		/// <summary>
		/// One request/response round trip over a new TCP connection to serverEndPoint, all within
		/// a single Deadline of timeout ms. Every non-success result goes through RaiseStatus, so
		/// callers get a Failure event as well as the status. Only a salted Renew reply yields
		/// Success, and the decrypted reply comes back through response.
		/// </summary>
		private MonitorStatus SendMessage(NetworkMessage message, int timeout, out NetworkMessage response)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			}
			LicenseGuard.RequireNotNull(message, "message");
			response = null;
			try
			{
				Deadline deadline = new Deadline(timeout);
				if (this.serverEndPoint == null)
				{
					return this.RaiseStatus(message.MessageType, MonitorStatus.ConnectionFailed);
				}
				Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					socket.Blocking = true;
					// The socket-level timeouts use the full timeout, while each wait below uses
					// only what is left of the deadline.
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, 1);
					socket.DontFragment = false;
					IAsyncResult asyncResult;
					try
					{
						asyncResult = socket.BeginConnect(this.serverEndPoint, null, null);
						if (!asyncResult.AsyncWaitHandle.WaitOne(deadline.RemainingMilliseconds, false))
						{
							return this.RaiseStatus(message.MessageType, MonitorStatus.ConnectionFailed);
						}
						socket.EndConnect(asyncResult);
					}
					catch (SocketException ex)
					{
						this.ReportError("E_UnexpectedValidate", this.limit, ex, ErrorSeverity.Low);
						return this.RaiseStatus(message.MessageType, MonitorStatus.ConnectionFailed);
					}
					if (deadline.IsExpired)
					{
						return this.RaiseStatus(message.MessageType, MonitorStatus.Timeout);
					}
					// A fresh salt per request lets the reply be matched below. Because these
					// fields are written on each call, a message object reused across calls, as in
					// WatchServer, gets new values every time.
					message.Values["Salt"] = Guid.NewGuid().ToString();
					message.Values["IsolationKey"] = this.limit.ResolveIsolationKey();
					message.Values["SerialNumber"] = this.limit.License.SerialNumber;
					message.ProcessId = Process.GetCurrentProcess().Id.ToString();
					// Serialized with the session key obtained during discovery.
					byte[] array = message.ToBytes(this.sessionKey);
					asyncResult = socket.BeginSend(array, 0, array.Length, SocketFlags.None, null, null);
					if (!asyncResult.AsyncWaitHandle.WaitOne(deadline.RemainingMilliseconds, false))
					{
						return this.RaiseStatus(message.MessageType, MonitorStatus.Timeout);
					}
					if (socket.EndSend(asyncResult) != array.Length)
					{
						return this.RaiseStatus(message.MessageType, MonitorStatus.ConnectionFailed);
					}
					if (deadline.IsExpired)
					{
						return this.RaiseStatus(message.MessageType, MonitorStatus.Timeout);
					}
					try
					{
						byte[] array2 = new byte[4096];
						using (MemoryStream memoryStream = new MemoryStream(4096))
						{
							bool flag = true;
							int num = 4096;
							// The total length is read as a big-endian Int32 at offset 2 of the
							// first chunk, and receiving goes on until the stream holds that many
							// bytes. For a header stating 6000, it receives until at least 6000
							// bytes are buffered; the starting value 4096 only makes the loop run
							// the first time.
							while ((long)num > memoryStream.Length)
							{
								asyncResult = socket.BeginReceive(array2, 0, array2.Length, SocketFlags.None, null, null);
								if (!asyncResult.AsyncWaitHandle.WaitOne(deadline.RemainingMilliseconds, false))
								{
									return this.RaiseStatus(message.MessageType, MonitorStatus.Timeout);
								}
								int count = socket.EndReceive(asyncResult);
								// Zero bytes means the peer closed before the full message
								// arrived.
								if (count == 0)
								{
									return this.RaiseStatus(message.MessageType, MonitorStatus.ConnectionFailed);
								}
								memoryStream.Write(array2, 0, count);
								if (flag)
								{
									flag = false;
									num = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(array2, 2));
								}
							}
							memoryStream.Position = 0L;
							response = NetworkMessage.FromStream(memoryStream, null);
							this.CloseSocket(socket);
						}
					}
					catch (Exception ex2)
					{
						this.ReportError("E_UnexpectedValidate", this.limit, ex2, ErrorSeverity.Low);
						return this.RaiseStatus(message.MessageType, MonitorStatus.ConnectionFailed);
					}
					// An unencrypted reply is accepted only as a Revoke, which still needs a valid
					// signature in HandleRevoke; anything else unencrypted is Rejected.
					if (!response.IsEncrypted)
					{
						if (response.MessageType == MessageType.Revoke)
						{
							return this.HandleRevoke(message, response);
						}
						return this.RaiseStatus(message.MessageType, MonitorStatus.Rejected);
					}
					try
					{
						response = response.Decrypt(this.sessionKey);
					}
					catch
					{
						// If decryption fails, the type of the undecrypted message decides the
						// result in the same way.
						if (response.MessageType == MessageType.Revoke)
						{
							return this.HandleRevoke(message, response);
						}
						return this.RaiseStatus(message.MessageType, MonitorStatus.Rejected);
					}
					// A reply with no salt passes this check, but a Renew without salt then ends
					// as ConnectionFailed below.
					if (response.Values["Salt"] != null && response.Values["Salt"] != message.Values["Salt"])
					{
						return this.RaiseStatus(message.MessageType, MonitorStatus.Rejected);
					}
					switch (response.MessageType)
					{
					case MessageType.Renew:
						if (response.Values["Salt"] != null)
						{
							return MonitorStatus.Success;
						}
						return this.RaiseStatus(response.MessageType, MonitorStatus.ConnectionFailed);
					case MessageType.Revoke:
						return this.HandleRevoke(message, response);
					case MessageType.Error:
						return this.RaiseStatus(message.MessageType, MonitorStatus.Rejected);
					default:
						return this.RaiseStatus(message.MessageType, MonitorStatus.Invalid);
					}
				}
				finally
				{
					this.CloseSocket(socket);
				}
			}
			catch (Exception)
			{
				return this.RaiseStatus(message.MessageType, MonitorStatus.ConnectionFailed);
			}
		}

		/// <summary>
		/// A revoke counts only with a valid server signature; an unsigned one is reported as
		/// ConnectionFailed and leaves the endpoint in place. A verified revoke clears
		/// serverEndPoint, so later sends fail until rediscovery.
		/// </summary>
		private MonitorStatus HandleRevoke(NetworkMessage request, NetworkMessage response)
		{
			if (!VerifySignature(response))
			{
				return this.RaiseStatus(request.MessageType, MonitorStatus.ConnectionFailed);
			}
			this.serverEndPoint = null;
			return this.RaiseStatus(request.MessageType, MonitorStatus.Revoked);
		}

		/// <summary>
		/// Every failing return is also raised as a Failure event carrying the same status.
		/// </summary>
		private MonitorStatus RaiseStatus(MessageType messageType, MonitorStatus status)
		{
			this.OnFailure(new FailureEventArgs(messageType, status));
			return status;
		}

		/// <summary>
		/// Closes gracefully: it shuts down sending, drains incoming data until the peer closes,
		/// then shuts down receiving and closes. Error 10054 from the first shutdown is ignored;
		/// any other exception is reported rather than thrown, so callers in finally blocks never
		/// see it.
		/// </summary>
		private void CloseSocket(Socket socket)
		{
			if (socket == null)
			{
				return;
			}
			try
			{
				if (socket.Connected)
				{
					try
					{
						socket.Shutdown(SocketShutdown.Send);
					}
					catch (SocketException ex)
					{
						if (ex.ErrorCode != 10054)
						{
							throw;
						}
					}
					if (socket.Connected)
					{
						byte[] buffer = new byte[1024];
						while (socket.Receive(buffer) > 0)
						{
						}
					}
					socket.Shutdown(SocketShutdown.Receive);
				}
				socket.Close();
			}
			catch (Exception ex2)
			{
				this.ReportError("E_UnexpectedValidate", this.limit, ex2, ErrorSeverity.Low);
			}
		}

		/// <summary>
		/// Only one watcher thread exists at a time: the null check and the assignment happen under
		/// SecureLicenseProvider.loadLock, which WatchServer also takes when it clears the field on
		/// exit. As a background thread it does not keep the process alive.
		/// </summary>
		internal void StartWatcher()
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			}
			LicenseGuard.IsCallerAssignableTo(typeof(FloatingLimit));
			object obj = SecureLicenseProvider.loadLock;
			lock (obj)
			{
				if (this.watcherThread == null)
				{
					this.watcherThread = new Thread(new ThreadStart(this.WatchServer));
					this.watcherThread.IsBackground = true;
					this.watcherThread.Start();
					this.stopEvent.Reset();
				}
			}
		}

		/// <summary>
		/// Each cycle waits RemoteUseTimeout seconds, at least 1000 ms, or until Stop. It then
		/// sends CheckIn heartbeats one second apart until one succeeds, the endpoint is lost, or a
		/// deadline of one interval runs out; the last two report delayed validation failure and
		/// end the thread. RemoteUseTimeout 0 gives an interval of 1000 ms.
		/// </summary>
		private void WatchServer()
		{
			this.stoppedEvent.Reset();
			int num = Math.Max(1000, this.limit.RemoteUseTimeout * 1000);
			while (!this.stopEvent.WaitOne(num, false))
			{
				Deadline deadline = new Deadline(num);
				NetworkMessage message = new NetworkMessage(MessageType.CheckIn);
				while (!deadline.IsExpired && !this.SendHeartbeat(message) && this.serverEndPoint != null)
				{
					Thread.Sleep(1000);
				}
				// Failure here is decided by the deadline or a cleared endpoint, not by the result
				// of the last heartbeat.
				if (deadline.IsExpired || this.serverEndPoint == null)
				{
					SecureLicenseProvider.OnDelayedValidationFailed(null, new ValidationEventArgs(this.limit.License, null, null));
					break;
				}
			}
			// Clearing the field under loadLock lets StartWatcher start a new thread afterwards;
			// stoppedEvent is set last, so the wait in Stop returns only after this.
			object obj = SecureLicenseProvider.loadLock;
			lock (obj)
			{
				this.watcherThread = null;
			}
			this.stoppedEvent.Set();
		}

		/// <summary>
		/// Sends the message; on ConnectionFailed or Revoked it runs Checkout, a full rediscovery
		/// and renew, and resends once if that succeeds. A second such failure runs Checkout again
		/// but returns false regardless, as do any other status and any exception.
		/// </summary>
		private bool SendHeartbeat(NetworkMessage message)
		{
			try
			{
				bool retried = false;
				while (true)
				{
					NetworkMessage networkMessage;
					MonitorStatus status = this.SendMessage(message, this.limit.CheckTimeout * 1000, out networkMessage);
					switch (status)
					{
					case MonitorStatus.Success:
						return true;
					case MonitorStatus.ConnectionFailed:
					case MonitorStatus.Revoked:
						if (this.Checkout() != MonitorStatus.Success || retried)
						{
							return false;
						}
						retried = true;
						break;
					default:
						return false;
					}
				}
			}
			catch (Exception ex)
			{
				// The exception is reported only when reportErrors is set and a current context
				// exists; in both cases the result is false.
				if (this.reportErrors && SecureLicenseContext.Current != null)
				{
					SecureLicenseContext.Current.ReportError("E_UnexpectedValidate", this.limit, ex, ErrorSeverity.Low);
				}
			}
			return false;
		}

		/// <summary>
		/// Signals stopEvent and, if the watcher has not set stoppedEvent within timeout ms, aborts
		/// it and ignores any error from Abort. With no watcher running it returns without
		/// signalling.
		/// </summary>
		internal void Stop(int timeout)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException("FloatingLicenseMonitor");
			}
			Thread thread = this.watcherThread;
			if (thread == null)
			{
				return;
			}
			this.stopEvent.Set();
			// The field is read again because the watcher may already have cleared it on its way
			// out.
			if (this.watcherThread == null)
			{
				return;
			}
			if (!this.stoppedEvent.WaitOne(timeout, false))
			{
				try
				{
					this.watcherThread.Abort();
				}
				catch
				{
				}
			}
		}
	}
}
