/*
 * Finds a license server on the local network and keeps asking it about a floating license.
 * TryValidate first asks a process that already holds the listen port, over loopback. Failing
 * that, it binds the port itself, sends a search packet by UDP and waits for a server to connect
 * back with a signed ProvideServer reply; the reply fills serverFacade and serverEndPoint.
 * GetLicenseStatus then sends each request over a new TCP connection and checks the reply. Start
 * runs a thread that sends health messages every refresh interval, and failures are reported
 * through the Failure event.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace ZaltaVex.Licensing.v3
{
	#region FloatingLicenseMonitor class
	internal sealed class FloatingLicenseMonitor : IDisposable
	{
		public event LicenseEventHandler Failure;

		/// <summary>
		/// Null until discovery succeeds; Check and a signed error reply reset it to null.
		/// </summary>
		public IPAddress ServerAddress { get { return this.serverEndPoint != null ? this.serverEndPoint.Address : null; } }

		public FloatingLicenseMonitor (FloatingLimit limit)
		{
			owner = limit;
			listenEndPoint = new IPEndPoint (IPAddress.Any, limit.ListenPort);
			broadcastEndPoint = new IPEndPoint (IPAddress.Broadcast, limit.ListenPort);
			// All three endpoints share the limit's ListenPort: the TCP listener binds on every
			// interface, and search packets go to the broadcast address and to the address built
			// from the fixed long.
			multicastEndPoint = new IPEndPoint (new IPAddress (3772834016L), limit.ListenPort);
		}

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		~FloatingLicenseMonitor ()
		{
			Dispose (false);
		}

		/// <summary>
		/// Only the managed path does work: it stops the monitor thread (waiting up to 1000 ms),
		/// closes both events and marks the instance disposed. The finalizer passes false and so
		/// does nothing here.
		/// </summary>
		private void Dispose (bool disposing)
		{
			if (disposing) {
				Stop (1000);
				this.exitEvent.Close ();
				this.doneEvent.Close ();
				disposed = true;
			}
		}

		/// <summary>
		/// Returns true once a server endpoint is known. The timeout is in milliseconds, and -1
		/// means no limit, as in Deadline. Returns false without using the network when neither the
		/// feature check nor application-defined licenses allow floating limits.
		/// </summary>
		public bool TryValidate (int timeout)
		{
			if (disposed)
				throw new ObjectDisposedException ("FloatingLicenseMonitor");

			if (! Environment2.CheckFeature (typeof (FloatingLimit)) && ! Environment2.ApplicationDefinesLicenses ())
				return false;

			// A cached endpoint skips discovery, which is why Check clears it first to force a new
			// search.
			if (serverEndPoint != null)
				return true;

			Deadline timer = new Deadline (timeout);
			IPEndPoint remote = null;
			IAsyncResult result = null;
			// Serialized once without a key, then reused for the loopback request, the multicast
			// send and the broadcast send.
			NetworkMessage searchMessage = new NetworkMessage (ProfileEntryType.SearchForServers);
			searchMessage.Options["IsolationKey"] = owner.GetIsolationKey ();
			byte[] serialized = searchMessage.Serialize (null);
			this.serverEndPoint = null;
			try {
				using (Socket broadcastSocket = new Socket (AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
					broadcastSocket.Blocking = true;
					
					using (Socket serverConnection = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
						try {
							serverConnection.Blocking = true;
							Socket serverSocket;
							try {
								// Binding fails with AddressAlreadyInUse when another monitor on
								// this machine holds the port; that case goes to the loopback
								// client path below. Any other bind error is reported and
								// rethrown.
								serverConnection.Bind (this.listenEndPoint);
								serverConnection.Listen (1);
							} catch (SocketException bindErr) {
								if (bindErr.ErrorCode != (int)SocketError.AddressAlreadyInUse) {
									TryValidateFailed ("E_UnexpectedValidate", owner, bindErr, ErrorSeverity.Low);
									throw;
								}
								
								// Another monitor is already listening
								
								using (Socket clientSocket = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
									IPEndPoint listenEp2 = null;
									try {
										clientSocket.Blocking = true;
										// The peer already listening is asked directly; its answer
										// must be a ProvideServer message that passes the
										// signature check.
										clientSocket.Connect (new IPEndPoint (IPAddress.Loopback, owner.ListenPort));
					
										listenEp2 = clientSocket.RemoteEndPoint as IPEndPoint;
										clientSocket.Send (serialized);
					
										byte[] buffer = new byte[512];
										result = clientSocket.BeginReceive (buffer, 0, buffer.Length, SocketFlags.None, null, null);
										// If no data arrives in time, discovery fails at once,
										// without trying to become the listener.
										if (! result.AsyncWaitHandle.WaitOne (timer.RemainingMilliseconds, false))
											return false;
					
										clientSocket.EndReceive (result);
									
										NetworkMessage inMessage = NetworkMessage.Deserialize (buffer, null);
										StopConnection (clientSocket);
									
										if (listenEp2 != null && inMessage.Code == ProfileEntryType.ProvideServer && VerifyPacket (inMessage)) {
											this.serverFacade = inMessage.Body;
											// The server address is the loopback peer's address,
											// combined with the configured port.
											this.serverEndPoint = new IPEndPoint (listenEp2.Address, owner.ListenPort);
											return true;
										}
										return false;
									} catch (Exception err) {
										TryValidateFailed ("E_UnexpectedValidate", owner, err, ErrorSeverity.Low);
										
										SocketException e2 = err as SocketException;
										if (e2 == null)
											throw;

										// Only these connection-level errors fall through so this
										// process listens itself; every other exception propagates
										// after being reported.
										switch (e2.ErrorCode) {
											case (int)SocketError.NetworkUnreachable:
											case (int)SocketError.ConnectionReset:
											case (int)SocketError.TimedOut:
											case (int)SocketError.ConnectionRefused:
											case (int)SocketError.HostUnreachable:
												break;
											default:
												throw;
										}
									}
								}
							}
					
							// No monitors are currently listening, so we need to become the server
			
							broadcastSocket.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
							// A time-to-live of 1 keeps the multicast send from crossing routers.
							// Multicast is tried first, and broadcast only if nobody connects
							// back.
							broadcastSocket.SetSocketOption (SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
							broadcastSocket.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
							broadcastSocket.SendTo (serialized, this.multicastEndPoint);

							if (timer.Expired)
								return false;
							result = serverConnection.BeginAccept (null, null);
							// When the accept wait ends without a connection, the code gives up if
							// the deadline has passed. Otherwise it restarts the deadline with the
							// full timeout, repeats the search by broadcast and waits on a second
							// BeginAccept.
							if (! result.AsyncWaitHandle.WaitOne (timer.RemainingMilliseconds, false)) {
								if (timer.Expired)
									return false;
								
								timer = new Deadline (timeout);
								
								broadcastSocket.SendTo (serialized, this.broadcastEndPoint);
								result = serverConnection.BeginAccept (null, null);
								if (! result.AsyncWaitHandle.WaitOne (timer.RemainingMilliseconds, false))
									return false;
							}
							
							// Completes whichever pending accept succeeded; only one incoming
							// connection is handled.
							serverSocket = serverConnection.EndAccept (result);
							
							try {
								serverSocket.Blocking = true;
								remote = serverSocket.RemoteEndPoint as IPEndPoint;
								
								// A single receive of up to 512 bytes must hold the whole
								// ProvideServer reply, which is deserialized from that buffer as
								// it is.
								byte[] buffer = new byte[512];
								result = serverSocket.BeginReceive (buffer, 0, buffer.Length, SocketFlags.None, null, null);
								if (! result.AsyncWaitHandle.WaitOne (timer.RemainingMilliseconds, false))
									return false;
								
								serverSocket.EndReceive (result);
								
								NetworkMessage inMessage = NetworkMessage.Deserialize (buffer, null);
								if (remote != null && inMessage.Code == ProfileEntryType.ProvideServer && VerifyPacket (inMessage)) {
									this.serverFacade = inMessage.Body;
									// The port is always the configured ListenPort, not the port
									// the server connected from.
									this.serverEndPoint = new IPEndPoint (remote.Address, owner.ListenPort);
									return true;
								}
							} finally {
								StopConnection (serverSocket);
								if (serverSocket != null) ((IDisposable)serverSocket).Dispose();
							}
						} finally {
							StopConnection (serverConnection);
						}
					}
				}
			} finally {
				// Runs on every exit path, including exceptions and early false returns, so an
				// unsuccessful discovery raises a SearchForServers ConnectionFailure event.
				if (this.serverEndPoint == null) {
					// Never found anything to connect to, so signal the failure.
					OnFailure (new LicenseEventArgs (ProfileEntryType.SearchForServers, ProfileStatus.ConnectionFailure));
				}
			}
			
			return (this.serverEndPoint != null);
		}

		/// <summary>
		/// Passes an error to each of the license's retry contexts that handles connect errors,
		/// under the shared lock. It raises no Failure event and does not change the caller's
		/// result.
		/// </summary>
		void TryValidateFailed (string code, object source, Exception error, ErrorSeverity severity, params object[] args)
		{
			lock (SyncRoot.LockObject) {
				foreach (ValidationContext retry in owner.License.RetryStates) {
					if (retry.Options.HandlesConnectErrors)
						retry.TryFail (code, source, error, severity, args);
				}
			}
		}
		
		/// <summary>
		/// The signature is taken off the message, the message is reserialized without a key, and
		/// those bytes are checked against the public key. The message's Signature stays null
		/// afterwards.
		/// </summary>
		private static bool VerifyPacket (NetworkMessage message) {
			byte[] signature = message.Signature;
			message.Signature = null;
			using (RSACryptoServiceProvider rsaProvider = CreateRSAProvider ())
				return VerifyHashSignature (rsaProvider, message.Serialize (null), signature);
		}
		
		private static bool VerifyHashSignature (RSACryptoServiceProvider rsaProvider, byte[] data, byte[] signature) {
			using (SHA1Managed sha = new SHA1Managed ()) {
				byte[] hash = sha.ComputeHash (data);
				// The hash name given to VerifyHash depends on the OS major version: the name for
				// 5 and above, the dotted identifier string below that.
				return rsaProvider.VerifyHash (hash, Environment.OSVersion.Version.Major >= 5 ? "SHA1" : "1.3.14.3.2.26", signature);
			}
		}

		/// <summary>
		/// Reads the modulus from the pixel data of an embedded image. The first two decoded bytes
		/// give its length as an Int16 in machine byte order, and the modulus bytes follow from the
		/// index where the length ended.
		/// </summary>
		private static RSACryptoServiceProvider CreateRSAProvider ()
		{
			byte[] moduli;
			
			using (MemoryStream ms = new MemoryStream (LicenseImages.ImageData01, false))
			using (Bitmap bmp = Image.FromStream (ms) as Bitmap)
			{
				// Locking as 32bpp ARGB gives four bytes per pixel, which the every-fourth-byte
				// skip in Decode depends on.
				BitmapData lockdata = bmp.LockBits (new Rectangle (0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
				byte[] data = new byte[lockdata.Stride * lockdata.Height];
				Marshal.Copy (lockdata.Scan0, data, 0, data.Length);

				byte[] temp = new byte[2];
				int index = Decode (temp, data, 0);

				moduli = new byte[BitConverter.ToInt16 (temp, 0)];
				Decode (moduli, data, index);
				bmp.UnlockBits (lockdata);
			}

			RSAParameters rsaParameters = new RSAParameters ();
			rsaParameters.Modulus = moduli;
			rsaParameters.Exponent = new byte [] {1, 0, 1};
			return CreateRSAProvider (rsaParameters);
		}
		
		private static RSACryptoServiceProvider CreateRSAProvider (RSAParameters rsaParameters)
		{	
			// The first attempt rethrows, so its exception is kept for the final error. Each
			// fallback below returns null on failure, and the next combination of provider name,
			// key store and container name is then tried.
			CspParameters csp = new CspParameters (1 /*PROV_RSA_FULL*/, "Microsoft Enhanced Cryptographic Provider v1.0", null);

			RSACryptoServiceProvider provider;
			try
			{
				return __ImportParameters(ref rsaParameters, csp, true);
			}
			catch (Exception err)
			{
				// fall back to XP compatible support
				csp.ProviderName = null;
				provider = __ImportParameters (ref rsaParameters, csp, false);
				if (provider != null)
					return provider;

				// fall back to machine store
				csp.Flags = CspProviderFlags.UseMachineKeyStore;
				csp.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";
				provider = __ImportParameters (ref rsaParameters, csp, false);
				if (provider != null)
					return provider;

				// fall back to XP compatible support and machine store
				csp.Flags = CspProviderFlags.UseMachineKeyStore;
				csp.ProviderName = null;
				provider = __ImportParameters (ref rsaParameters, csp, false);
				if (provider != null)
					return provider;

				// fall back to using the default key container name
				csp.Flags = CspProviderFlags.NoFlags;
				csp.KeyContainerName = "DLX_v3";
				csp.ProviderName = null;
				provider = __ImportParameters (ref rsaParameters, csp, false);
				if (provider != null)
					return provider;

				// fall back to using the default key container name and machine store
				csp.Flags = CspProviderFlags.UseMachineKeyStore;
				csp.KeyContainerName = "DLX_v3";
				provider = __ImportParameters (ref rsaParameters, csp, false);
				if (provider != null)
					return provider;

                // Reached only when all five fallbacks returned null; the first attempt's
                // exception is wrapped.
                throw new SecureLicenseException("E_RSADenied", err);
			}
		}

		private static RSACryptoServiceProvider __ImportParameters (ref RSAParameters rsaParameters, CspParameters csp, bool rethrow)
		{
			try
			{				
				RSACryptoServiceProvider provider;
					// ImportParameters below replaces the key, so the size given here does not
					// limit the imported modulus.
					provider = provider = new RSACryptoServiceProvider (384, csp);

				try
				{
					// Keeps the imported key out of the key container; if the setting cannot be
					// changed, the import goes ahead anyway.
					provider.PersistKeyInCsp = false;
				}
				catch {}
			
                provider.ImportParameters(rsaParameters);
				return provider;
			}
			catch
			{
				// With rethrow false, any failure in construction or import yields null, so the
				// caller can try the next setting.
				if (rethrow)
					throw;
			}
			return null;
		}

		/// <summary>
		/// Builds one byte from the lowest bit of eight source bytes, least significant first, and
		/// skips any byte whose index modulo 4 is 3. Example: from index 0 it reads 0, 1, 2, 4, 5,
		/// 6, 8, 9 and leaves index at 10.
		/// </summary>
		private	static byte Decode (byte[] data, ref int index)
		{
			byte bit = 0;
			for (int i = 0; i < 8; i ++) {
				if (index % 4 == 3)
					index ++;
				bit |= (byte)((data[index] & 1) << i);
				index ++;
			}
			return bit;
		}
    
		/// <summary>
		/// Fills destination in order and returns the index where the next read starts, so calls
		/// can be chained as CreateRSAProvider does.
		/// </summary>
		private static int Decode (byte[] destination, byte[] source, int index)
		{
			for (int count = 0; count < destination.Length; count ++) {
				destination[count] = Decode (source, ref index);
			}
			
			return index;
		}
		
		
		/// <summary>
		/// One deadline of RequestTimeout seconds covers a fresh discovery and the status request.
		/// For example, RequestTimeout 5 gives 5000 ms, and whatever discovery leaves becomes
		/// Release's timeout.
		/// </summary>
		public ProfileStatus Check ()
		{
			this.serverEndPoint = null;

			Deadline timer = new Deadline (owner.RequestTimeout * 1000);
			if (TryValidate (timer.RemainingMilliseconds))
				return Release (timer.RemainingMilliseconds);
			
			return ProfileStatus.RequestFailed;
        }

		/// <summary>
		/// Sends GetLicenseStatus with the license and limit ids, and the license serialized into
		/// the body. If no server is known, it reports ConnectionFailure at once.
		/// </summary>
		public ProfileStatus Release (int timeout)
		{
			if (disposed)
				throw new ObjectDisposedException ("FloatingLicenseMonitor");

			if (serverEndPoint == null)
				return OnGetLicenseStatus (ProfileEntryType.GetLicenseStatus, ProfileStatus.ConnectionFailure);
				
			NetworkMessage message = new NetworkMessage (ProfileEntryType.GetLicenseStatus);
			message.Options["LicenseId"] = owner.License.Id;
			message.Options["LimitId"] = owner.Id;

			using (MemoryStream ms = new MemoryStream()) {
				owner.License.Serializer.Serialize (ms, false);
				message.Body = ms.ToArray();
			}

			NetworkMessage receivedMessage;
			return GetLicenseStatus (message, timeout, out receivedMessage);
		}

		/// <summary>
		/// Adds no options of its own; GetLicenseStatus adds the salt, isolation key, serial number
		/// and process id.
		/// </summary>
		public ProfileStatus Ping (int timeout)
		{
			if (disposed)
				throw new ObjectDisposedException ("FloatingLicenseMonitor");

			NetworkMessage message = new NetworkMessage (ProfileEntryType.HealthMessage);

			NetworkMessage dummy;
			return GetLicenseStatus (message, timeout, out dummy);
		}

		/// <summary>
		/// Two requests share one deadline. The ReflectSalt option from the first reply is sent
		/// back in a VerifyConnectionReceive request, and a first status other than OK is returned
		/// unchanged.
		/// </summary>
		public ProfileStatus Reflect (int timeout)
		{
			if (disposed)
				throw new ObjectDisposedException ("FloatingLicenseMonitor");

			if (! Environment2.CheckFeature (typeof (FloatingLimit)))
				return ProfileStatus.None;

			Deadline timeTracker = new Deadline (timeout);

			NetworkMessage sendMessage = new NetworkMessage (ProfileEntryType.VerifyConnectionSend);

			NetworkMessage receivedMessage;
			ProfileStatus status = GetLicenseStatus (sendMessage, timeTracker.RemainingMilliseconds, out receivedMessage);
			if (status != ProfileStatus.OK)
				return status;

			NetworkMessage receiveMessage = new NetworkMessage (ProfileEntryType.VerifyConnectionReceive);
			receiveMessage.Options["ReflectSalt"] = receivedMessage.Options["ReflectSalt"];

			return GetLicenseStatus (receiveMessage, timeTracker.RemainingMilliseconds, out receivedMessage);
		}

		/// <summary>
		/// Each call opens a new TCP connection to serverEndPoint, sends the message serialized
		/// with serverFacade, reads the reply and closes. Every non-OK result goes through
		/// OnGetLicenseStatus and so raises Failure, and any unexpected exception becomes
		/// RequestFailed.
		/// </summary>
		private ProfileStatus GetLicenseStatus (NetworkMessage message, int timeout, out NetworkMessage receivedMessage)
		{
			if (disposed)
				throw new ObjectDisposedException ("FloatingLicenseMonitor");

			Environment2.AssertNotNull (message, "message");
			receivedMessage = null;

			try {
				Deadline timer = new Deadline (timeout);
					
				if (this.serverEndPoint == null)
					return OnGetLicenseStatus (message.Code, ProfileStatus.ConnectionFailure);

				IAsyncResult result;
					
				Socket clientSocket = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				try {
					clientSocket.Blocking = true;
					// The same timeout also bounds each blocking send and receive, on top of the
					// deadline checks.
					clientSocket.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
					clientSocket.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
					clientSocket.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.Linger, 1);
					
					clientSocket.DontFragment = false;

					try {
						result = clientSocket.BeginConnect (this.serverEndPoint, null, null);
						if (! result.AsyncWaitHandle.WaitOne (timer.RemainingMilliseconds, false))
							return OnGetLicenseStatus (message.Code, ProfileStatus.ConnectionFailure);
						clientSocket.EndConnect (result);
					}
					catch (SocketException err) {
						TryValidateFailed ("E_UnexpectedValidate", owner, err, ErrorSeverity.Low);
						return OnGetLicenseStatus (message.Code, ProfileStatus.ConnectionFailure);
					}
					
				if (timer.Expired)
					return OnGetLicenseStatus (message.Code, ProfileStatus.ConnectionTimedOut);
				
					// Each request gets a new salt. A reply that carries a salt must carry this
					// one, which ties the reply to this request.
					message.Options["Salt"] = Guid.NewGuid().ToString();
					message.Options["IsolationKey"] = owner.GetIsolationKey ();
					message.Options["SerialNumber"] = owner.License.SerialNumber;
					message.Id = Process.GetCurrentProcess().Id.ToString();

					byte[] buffer = message.Serialize (this.serverFacade);
					result = clientSocket.BeginSend (buffer, 0, buffer.Length, SocketFlags.None, null, null);
					if (! result.AsyncWaitHandle.WaitOne (timer.RemainingMilliseconds, false))
						return OnGetLicenseStatus (message.Code, ProfileStatus.ConnectionTimedOut);
					if (clientSocket.EndSend (result) != buffer.Length)
						return OnGetLicenseStatus (message.Code, ProfileStatus.RequestFailed);
				
				if (timer.Expired)
					return OnGetLicenseStatus (message.Code, ProfileStatus.ConnectionTimedOut);

					try {
						byte[] readBuffer = new byte[4096];
						using (MemoryStream ms = new MemoryStream (4096)) {
							bool firstRead = true;
							// Starts at 4096 so the loop runs at least once. After the first read
							// it becomes the big-endian 32-bit value at byte offset 2 of the
							// reply, and reading goes on until that many bytes have arrived.
							// Example: bytes 00 00 01 2C there mean reading stops once 300 bytes
							// are buffered.
							int headerLength = 4096;
							while (ms.Length < headerLength) {
								result = clientSocket.BeginReceive (readBuffer, 0, readBuffer.Length, SocketFlags.None, null, null);
								if (! result.AsyncWaitHandle.WaitOne (timer.RemainingMilliseconds, false))
									return OnGetLicenseStatus (message.Code, ProfileStatus.ConnectionTimedOut);
							
								int read = clientSocket.EndReceive (result);
								ms.Write (readBuffer, 0, read);
								if (firstRead) {
									firstRead = false;
									headerLength = IPAddress.NetworkToHostOrder (BitConverter.ToInt32 (readBuffer, 2));
								}
							}

							ms.Position = 0;
							
							receivedMessage = NetworkMessage.Deserialize (ms, null);
		
							StopConnection (clientSocket);
						}

					} catch (Exception err) {
						TryValidateFailed ("E_UnexpectedValidate", owner, err, ErrorSeverity.Low);
						return OnGetLicenseStatus (message.Code, ProfileStatus.RequestFailed);
					}
					
					// A reply that is not encrypted is accepted only as an error response, and
					// that must still pass the signature check in ProcessErrorMessage.
					if (! receivedMessage.IsEncrypted) {
						if (receivedMessage.Code == ProfileEntryType.ErrorResponse)
                            return ProcessErrorMessage(message, receivedMessage);

						return OnGetLicenseStatus (message.Code, ProfileStatus.InvalidResponse);
					}
						
					try {
						receivedMessage = receivedMessage.Decrypt (this.serverFacade);
					} catch {
						// If decryption throws, the undecrypted message's code decides between the
						// error path and InvalidResponse.
						if (receivedMessage.Code == ProfileEntryType.ErrorResponse)
                            return ProcessErrorMessage(message, receivedMessage);

						return OnGetLicenseStatus (message.Code, ProfileStatus.InvalidResponse);
					}
					
					// A reply without a salt passes this test, but an OkResponse without one is
					// then treated as RequestFailed.
					if (receivedMessage.Options["Salt"] != null && receivedMessage.Options["Salt"] != message.Options["Salt"])
						return OnGetLicenseStatus (message.Code, ProfileStatus.InvalidResponse);
					
					switch (receivedMessage.Code) {
						case ProfileEntryType.OkResponse:
						if (receivedMessage.Options["Salt"] != null)
							return ProfileStatus.OK;
						
						return OnGetLicenseStatus (receivedMessage.Code, ProfileStatus.RequestFailed);
						
						case ProfileEntryType.ErrorResponse:
	                        return ProcessErrorMessage(message, receivedMessage);
						
						case ProfileEntryType.NoneResponse:
							return OnGetLicenseStatus (message.Code, ProfileStatus.InvalidResponse);

						default:
							return OnGetLicenseStatus (message.Code, ProfileStatus.None);
					}
				} finally {
					StopConnection (clientSocket);
				}
			} catch (Exception) {
				return OnGetLicenseStatus (message.Code, ProfileStatus.RequestFailed);
			}
		}

	    /// <summary>
	    /// A signed error drops the cached endpoint, so the next request needs a new discovery; an
	    /// unsigned one only yields RequestFailed.
	    /// </summary>
	    private ProfileStatus ProcessErrorMessage(NetworkMessage sendMessage, NetworkMessage receiveMessage)
	    {
	        if (!VerifyPacket(receiveMessage))
	            return OnGetLicenseStatus(sendMessage.Code, ProfileStatus.RequestFailed);
	        this.serverEndPoint = null;
	        return OnGetLicenseStatus(sendMessage.Code, ProfileStatus.ConnectionPublisherDenied);
	    }

	    private ProfileStatus OnGetLicenseStatus (ProfileEntryType code, ProfileStatus status)
		{
			OnFailure (new LicenseEventArgs (code, status));
			return status;
		}

		/// <summary>
		/// Shuts down the send side first, drains incoming data until the peer closes, then shuts
		/// down the receive side and closes the socket. A reset during the send shutdown is
		/// tolerated; any other error goes to the retry contexts instead of being thrown.
		/// </summary>
		private void StopConnection (Socket messageSocket)
		{
			if (messageSocket == null)
				return;

			try {
				if (messageSocket.Connected) {
					try {
						messageSocket.Shutdown (SocketShutdown.Send);
					}
					catch (SocketException shutdown) {
						if (shutdown.ErrorCode != (int)SocketError.ConnectionReset)
							throw;
					}

					if (messageSocket.Connected) {
						byte[] buffer = new byte [1024];
						while (messageSocket.Receive (buffer) > 0) {}
					}
					messageSocket.Shutdown (SocketShutdown.Receive);
				}

				messageSocket.Close ();
			} catch (Exception err) {
				TryValidateFailed ("E_UnexpectedValidate", owner, err, ErrorSeverity.Low);
			}
		}

		internal void Start ()
		{
			if (disposed)
				throw new ObjectDisposedException ("FloatingLicenseMonitor");

			Environment2.CheckFeature (typeof (FloatingLimit));

			lock (SyncRoot.ThreadLock) {
				// A new thread is created only when none is running, and exitEvent is reset under
				// the same lock.
				if (monitorThread == null) {
					monitorThread = new Thread (new ThreadStart (MonitorSubProc));
					monitorThread.IsBackground = true;
					monitorThread.Start ();
					exitEvent.Reset ();
				}
			}
		}
		
		/// <summary>
		/// Waits one refresh interval, at least 1000 ms, between rounds and exits early when
		/// exitEvent is set. For example, RefreshInterval 0 gives 1000 ms and 30 gives 30000 ms.
		/// Each round retries the health check once a second until it succeeds, its own deadline of
		/// the same length passes, or the endpoint is dropped.
		/// </summary>
		private void MonitorSubProc ()
		{
			doneEvent.Reset ();
			
			int timeout = Math.Max (1000, owner.RefreshInterval * 1000);

			while (! this.exitEvent.WaitOne (timeout, false)) {
				Deadline timer = new Deadline (timeout);
				NetworkMessage message = new NetworkMessage (ProfileEntryType.HealthMessage);
				while (! timer.Expired && ! HealthSubProc (message) && serverEndPoint != null)
					// no response? sleep for a second and try again
					Thread.Sleep (1000);

				// Either case raises a validation event for the license and ends the thread.
				// Clearing monitorThread before doneEvent is set lets Start create a new thread.
				if (timer.Expired || serverEndPoint == null) {
					// connection to server failed for the diration of one RefreshInterval,
					// so notify the license that we need to change states
					SyncRoot.OnHandle (null, new ValidationEventArgs (owner.License, null, null));
					break;
				}
			}
			
			lock (SyncRoot.ThreadLock)
				monitorThread = null;

			this.doneEvent.Set ();
		}
		
		/// <summary>
		/// Returns true only for OK. A connection failure or publisher denial triggers one Check,
		/// which means a new discovery and status request, followed by one more attempt. A failed
		/// Check or a second such failure returns false.
		/// </summary>
		private bool HealthSubProc (NetworkMessage message)
		{
			try {
				NetworkMessage receivedMessage;
				bool retried = false;
				while (true) {
					ProfileStatus status = this.GetLicenseStatus (message, owner.RequestTimeout * 1000, out receivedMessage);
					switch (status) {
						case ProfileStatus.OK:
						return true;
					
						case ProfileStatus.ConnectionFailure:
						case ProfileStatus.ConnectionPublisherDenied:
						// Server might have shut down, so attempt to re-connect (loop again)
						if (Check () != ProfileStatus.OK || retried)
							return false;
						retried = true;
						break;

						default:
						return false;
					}
				}
				
			} catch (Exception err) {
				// Exceptions are reported only when verbose is set and a debug context exists; the
				// result is then false.
				if (verbose && ValidationContext.DebugFailure != null)
					ValidationContext.DebugFailure.TryFail ("E_UnexpectedValidate", owner, err, ErrorSeverity.Low);
			}
			return false;
		}

		/// <summary>
		/// Sets exitEvent and waits up to timeout ms for doneEvent; a thread that has not finished
		/// is aborted, and any error from Abort is ignored.
		/// </summary>
		internal void Stop (int timeout)
		{
			if (disposed)
				throw new ObjectDisposedException ("FloatingLicenseMonitor");

			// Signal Thread to die, and close its Event.
			if (monitorThread != null) {
				exitEvent.Set ();
				if (monitorThread != null && ! doneEvent.WaitOne (timeout, false)) {
					try { monitorThread.Abort (); } catch {}
				}
			}
		}
		
		private readonly FloatingLimit owner;
		private Thread monitorThread;
		/// <summary>
		/// exitEvent asks the monitor thread to stop; doneEvent is set by that thread when it ends.
		/// </summary>
		private readonly ManualResetEvent exitEvent = new ManualResetEvent (false);
		private readonly ManualResetEvent doneEvent = new ManualResetEvent (false);
		/// <summary>
		/// Written by discovery and read by every request and by the monitor thread; null means no
		/// server is known.
		/// </summary>
		private IPEndPoint serverEndPoint;
		/// <summary>
		/// Body of the ProvideServer reply, passed when serializing requests and decrypting
		/// replies.
		/// </summary>
		private byte[] serverFacade;
		private readonly IPEndPoint listenEndPoint;
		private readonly IPEndPoint broadcastEndPoint;
		private readonly IPEndPoint multicastEndPoint;
		internal bool verbose;
		private bool disposed;

		private void OnFailure (LicenseEventArgs arguments)
		{
			if (this.Failure != null) this.Failure (this, arguments);
		}
	}

	#endregion
}
