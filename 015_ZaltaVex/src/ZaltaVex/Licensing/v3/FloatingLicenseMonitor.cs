/*
 * Finds a floating-license server on the local network, exchanges signed and encrypted messages
 * with it, and keeps a background heartbeat going while the license is in use. FindNetworkServer
 * first tries a server that holds the port on this machine. Failing that, it sends a Locate
 * message by multicast, then by broadcast, and waits for the server to connect back on a TCP
 * listener. A Welcome reply whose RSA signature checks out supplies the session key and the server
 * endpoint. CheckAllowed, NotifyUse, ReleaseUse and the heartbeat all go through SendMessage,
 * which encrypts with that key. Problems are raised through the Failure event.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using ZaltaVex.Licensing;
using ZaltaVex.Licensing.v3;
using System.Security.Cryptography;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class FloatingLicenseMonitor : IDisposable
	{
		private readonly FloatingLimit _limit;
		private Thread _heartbeatThread;
		/// <summary>
		/// Null means no server is known, and SendMessage then returns NoServer. Only a verified
		/// Welcome reply sets it; ReconnectToServer and a verified Reconnect response clear it.
		/// </summary>
		private IPEndPoint _serverEp;
		/// <summary>
		/// Taken from the Welcome reply's Data and used to encrypt every request and decrypt every
		/// reply in SendMessage.
		/// </summary>
		private byte[] _sessionKey;
		private readonly IPEndPoint _localEp;
		private readonly IPEndPoint _broadcastEp;
		private readonly IPEndPoint _multicastEp;
		internal bool _developerMode;
		private bool _disposed = false;

		public event NetworkMessageEventHandler Failure;
		/// <summary>
		/// Stop sets _stopEvent to end the heartbeat loop. The heartbeat thread sets _stoppedEvent
		/// once it has left that loop, and Stop waits on it.
		/// </summary>
		private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
		private readonly ManualResetEvent _stoppedEvent = new ManualResetEvent(false);
		
		public FloatingLicenseMonitor(FloatingLimit limit)
		{
			_limit = limit;
			_localEp = new IPEndPoint(IPAddress.Any, limit.Port);
			_broadcastEp = new IPEndPoint(IPAddress.Broadcast, limit.Port);
			// All three endpoints use limit.Port, which serves both the UDP announcement and the
			// TCP listener that receives the server's reply.
			_multicastEp = new IPEndPoint(new IPAddress(new byte[] { 224, 224, 224, 224 }), limit.Port);
		}
		
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The heartbeat is stopped before the two events are closed, because the heartbeat
				// thread waits on them.
				Stop(1000);
				_stopEvent.Close();
				_stoppedEvent.Close();
				_disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		~FloatingLicenseMonitor()
		{
			// The finalizer passes false, so it touches neither the events nor the thread.
			Dispose(false);
		}
		
		public IPAddress ServerAddress
		{
			get { return (_serverEp == null) ? null : _serverEp.Address; }
		}
		
		public bool FindNetworkServer(int timeout)
		{
			if (_disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			// Any caller other than FloatingLimit or this class gets false, and no network traffic
			// is sent.
			if (!Check.CalledByType(typeof(FloatingLimit)) && !Check.CalledByThisType()) return false;
			// A known server ends the search at once; ReconnectToServer clears _serverEp first to
			// force a new one.
			if (_serverEp != null) return true;
			
			// One budget covers each wait below. For example, with timeout 5000 and 2000 ms spent
			// waiting for an accept, 3000 ms are left for the receive.
			TimeoutWrapper t = new TimeoutWrapper(timeout);
			IPEndPoint remoteEp = null;
			IAsyncResult result = null;
			
			NetworkMessage remoteMe = new NetworkMessage(NetworkMessageCommand.Locate);
			remoteMe.Values["IsolationKey"] = _limit.GetIsolationKey();
			byte[] data = remoteMe.ToBinary();
			_serverEp = null;

			try
			{
				Socket udpClient = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				try
				{
					udpClient.Blocking = true;

					Socket tcpListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					try
					{
						tcpListener.Blocking = true;
						
						try
						{
							tcpListener.Bind(_localEp);
							tcpListener.Listen(1);
						}
						catch (SocketException ex2)
						{
							// Failing to bind with address-in-use is how a server on this machine
							// is detected; it is then reached through loopback instead of the
							// network.
							if (ex2.ErrorCode != 10048) // Already in use
							{
								ReportError("E_UnexpectedValidate", _limit, ex2, ErrorSeverity.Low);
								throw;
							}
							
							// Try locally
							using (Socket tcpClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
							{
								try
								{
									tcpClient.Blocking = true;
									tcpClient.Connect(new IPEndPoint(IPAddress.Loopback, _limit.Port));
									
									remoteEp = tcpClient.RemoteEndPoint as IPEndPoint;

									// Send local ack
									tcpClient.Send(data);
									
									byte[] buf = new byte[512];
									result = tcpClient.BeginReceive(buf, 0, buf.Length, SocketFlags.None, null, null);
									// On timeout this returns false, and the outer finally raises
									// a NoServer failure because _serverEp is still null.
									if (!result.AsyncWaitHandle.WaitOne(t.RemainingTime, false)) return false; // Time's up
					
									tcpClient.EndReceive(result);
					
									NetworkMessage rm = NetworkMessage.FromBinary(buf);
									CloseSocket(tcpClient);
									
									// The signature is checked before the session key is taken.
									// The stored endpoint uses the limit's port rather than the
									// port of this connection.
									if (remoteEp != null && rm.Command == NetworkMessageCommand.Welcome)
									{
										if (CheckMessage(rm))
										{
											_sessionKey = rm.Data;
											_serverEp = new IPEndPoint(remoteEp.Address, _limit.Port);
											return true;
										}
									}
									
									return false;
								}
								catch (Exception ex)
								{
									ReportError("E_UnexpectedValidate", _limit, ex, ErrorSeverity.Low);
									
									SocketException sx = ex as SocketException;
									if (sx != null)
									{
										// These errors mean no local server answered, so execution
										// falls through to the network search. Any other error
										// propagates.
										switch (sx.ErrorCode)
										{
											case 10061:	// No connection
											case 10051:	// Not reachable
											case 10060:	// Timeout
											case 10054:	// Connection closed
											case 10065:	// No route
												break;
											default:
												throw;
										}
									}
									else throw;
								}
							}
						}
		
						// A TTL of 1 keeps the multicast on the local subnet. Broadcast has to be
						// enabled before the later SendTo to the broadcast address.
						udpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
						udpClient.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
						udpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

						// Send multicast ack
						udpClient.SendTo(data, _multicastEp);
						if (t.Expired) return false;
					
						// Set up to receive TCP response
						result = tcpListener.BeginAccept(null, null);
						if (!result.AsyncWaitHandle.WaitOne(t.RemainingTime, false))
						{
							// Broadcast is tried only when the accept wait ended with time still
							// left. It then gets a fresh, full timeout of its own.
							if (t.Expired) return false;
							
							// Try broadcast ack
							t = new TimeoutWrapper(timeout);
							udpClient.SendTo(data, _broadcastEp);
							result = tcpListener.BeginAccept(null, null);
							if (!result.AsyncWaitHandle.WaitOne(t.RemainingTime, false)) return false;
						}
					
						// Accept response
						Socket response = tcpListener.EndAccept(result);
						try
						{
							response.Blocking = true;
							remoteEp = response.RemoteEndPoint as IPEndPoint;

							// Read response
							byte[] buf = new byte[512];
							
							result = response.BeginReceive(buf, 0, buf.Length, SocketFlags.None, null, null);
							if (!result.AsyncWaitHandle.WaitOne(t.RemainingTime, false)) return false; // Time's up
			
							response.EndReceive(result);
			
							// The whole reply has to fit in the single 512-byte receive above.
							NetworkMessage rm = NetworkMessage.FromBinary(buf);
							if (remoteEp != null && rm.Command == NetworkMessageCommand.Welcome)
							{
								if (CheckMessage(rm))
								{
									_sessionKey = rm.Data;
									_serverEp = new IPEndPoint(remoteEp.Address, _limit.Port);
									return true;
								}
							}
						}
						finally
						{
							CloseSocket(response);
						}
					}
					finally
					{
						CloseSocket(tcpListener);
					}
				}
				finally
				{
					udpClient.Close();
				}
			}
			finally
			{
				// Every exit without a server raises one Locate/NoServer failure, including a
				// plain return false or an exception.
				if (_serverEp == null) OnFailure(new NetworkMessageEventArgs(NetworkMessageCommand.Locate, NetworkMessageResult.NoServer));
			}
			
			return (_serverEp != null);
		}
		
		/// <summary>
		/// Errors go, under the global SyncRoot lock, only to those pending contexts of the license
		/// whose request is in developer mode. Otherwise they are dropped.
		/// </summary>
		private void ReportError(string errorId, object referenceObject, Exception ex, ErrorSeverity severity, params object[] args)
		{
			lock (SecureLicenseManager.SyncRoot)
			{
				foreach (SecureLicenseContext ctx in _limit.License._pendingContexts)
				{
					if (ctx.RequestInfo.DeveloperMode) ctx.ReportError(errorId, referenceObject, ex, severity, args);
				}
			}
		}
		
		private static bool CheckMessage(NetworkMessage message)
		{
			byte[] checkSum = message.Checksum;

			// The signature covers the message serialized without its checksum. Note that the
			// message is left with Checksum set to null afterwards.
			message.Checksum = null;
			
			// Verify RSA signature
			using (RSACryptoServiceProvider rsa = GetRsaProvider())
			{
				return VerifyHash(rsa, message.ToBinary(), checkSum);
			}
		}

		// Verify a hash against the signature with the public key
		private static bool VerifyHash(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
		{
			// The SHA-1 hash is checked against the signature; the algorithm is named either by
			// name or by OID, depending on the OS major version.
			using (SHA1Managed sha = new SHA1Managed())
			{
				byte[] hash = sha.ComputeHash(data);
				return rsa.VerifyHash(hash, (Environment.OSVersion.Version.Major >= 5) ? "SHA1" : "1.3.14.3.2.26", signature);
			}
		}
		
		/// <summary>
		/// The public modulus is read from the low bits of an embedded image's pixels. Two bytes
		/// give the modulus length, and that many bytes follow. The exponent is fixed.
		/// </summary>
		private static RSACryptoServiceProvider GetRsaProvider()
		{
			byte[] modulus;

			// Read public key from image
			using (MemoryStream ms = new MemoryStream(Images.BigError_png_, false))
			{
				using (Bitmap bmp = Image.FromStream(ms) as Bitmap)
				{
					// 32bpp ARGB is forced so that the pixel layout ReadByte relies on holds
					// whatever format the image is stored in.
					BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
					try
					{
						byte[] buffer = new byte[data.Stride * data.Height];
						System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
						
						// Read key size
						byte[] arr = new byte[2];
						// The returned position is where the modulus starts, right after the bits
						// of the length.
						int dx = ReadArray(arr, buffer, 0);
						
						// Read key
						modulus = new byte[BitConverter.ToInt16(arr, 0)];
						ReadArray(modulus, buffer, dx);
					}
					finally
					{
						bmp.UnlockBits(data);
					}
				}
			}

			RSAParameters p = new RSAParameters();
			p.Modulus = modulus;
			p.Exponent = new byte[] { 1, 0, 1 };
			return GetProvider(p);
		}
		
		/// <summary>
		/// Configurations are tried in turn: the named provider (throwing on error), then the
		/// default provider, the machine key store, and a named key container in the user and
		/// machine stores. E_RSADenied, wrapping the first error, is thrown only when every attempt
		/// returns null.
		/// </summary>
		private static RSACryptoServiceProvider GetProvider(RSAParameters p)
		{
			CspParameters csp = new CspParameters(1, "Microsoft Enhanced Cryptographic Provider v1.0", null);
			try
			{
				return TryCsp(ref p, csp, true);
			}
			catch (Exception ex)
			{
				// Try simple RSA
				csp.ProviderName = null;
				RSACryptoServiceProvider rsa = TryCsp(ref p, csp, false);
				if (rsa != null) return rsa;

				// Try machine user store
				csp.Flags = CspProviderFlags.UseMachineKeyStore;
				csp.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";
				rsa = TryCsp(ref p, csp, false);
				if (rsa != null) return rsa;
				
				// Try machine provider and user store
				csp.Flags = CspProviderFlags.UseMachineKeyStore;
				csp.ProviderName = null;
				rsa = TryCsp(ref p, csp, false);
				if (rsa != null) return rsa;

				// Try machine provider and user store with container name
				csp.Flags = CspProviderFlags.NoFlags;
				csp.KeyContainerName = "DLX_v3";
				csp.ProviderName = null;
				rsa = TryCsp(ref p, csp, false);
				if (rsa != null) return rsa;
				
				// Try machine provider and user store
				csp.Flags = CspProviderFlags.UseMachineKeyStore;
				csp.KeyContainerName = "DLX_v3";
				rsa = TryCsp(ref p, csp, false);
				if (rsa != null) return rsa;
					
				throw new SecureLicenseException("E_RSADenied", ex);
			}
		}
		
		private static RSACryptoServiceProvider TryCsp(ref RSAParameters p, CspParameters csp, bool throwOnError)
		{
			try
			{
				// This key size applies only to construction; ImportParameters then sets the
				// imported modulus.
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(384, csp); // match .NET 1.1
				
				try
				{
					// This will fail on local machine provider
					rsa.PersistKeyInCsp = false;
				}
				catch {}
				
				rsa.ImportParameters(p);
				return rsa;
			}
			catch
			{
				// Only the first attempt lets its exception reach GetProvider's catch; the later
				// ones return null.
				if (throwOnError) throw;
			}
			return null;
		}

		/// <summary>
		/// Each call builds one byte, lowest bit first, from the lowest bit of each of eight data
		/// bytes, skipping every index where dx mod 4 is 3. Starting at dx 0, it reads indices 0,
		/// 1, 2, 4, 5, 6, 8 and 9 and leaves dx at 10.
		/// </summary>
		private static byte ReadByte(byte[] data, ref int dx)
		{
			byte b = 0;
			for (int bdx = 0; bdx < 8; bdx++, dx++)
			{
				if ((dx % 4) == 3) dx += 1;
				b |= (byte)((byte)(data[dx] & 1) << bdx);
			}
			return b;
		}
		
		private static int ReadArray(byte[] hidden, byte[] data, int dx)
		{
			for (int idx = 0; idx < hidden.Length; idx++) hidden[idx] = ReadByte(data, ref dx);
			return dx;
		}
				
		public NetworkMessageResult ReconnectToServer()
		{
			_serverEp = null;

			// A single budget of CheckTimeout seconds covers both the server search and the
			// permission request.
			TimeoutWrapper t = new TimeoutWrapper(_limit.CheckTimeout * 1000);
			if (FindNetworkServer(t.RemainingTime)) return CheckAllowed(t.RemainingTime);
			return NetworkMessageResult.CommunicationError;
		}
		
		public NetworkMessageResult CheckAllowed(int timeout)
		{
			if (_disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			// Without a server, this returns NoServer and raises Failure, and no connection is
			// tried.
			if (_serverEp == null) return ReturnResult(NetworkMessageCommand.RequestUse, NetworkMessageResult.NoServer);
			
			NetworkMessage request = new NetworkMessage(NetworkMessageCommand.RequestUse);
			request.Values["LicenseId"] = _limit.License.LicenseId;
			request.Values["LimitId"] = _limit.LimitId;
			
			using (MemoryStream ms = new MemoryStream()) // Create a copy
			{
				_limit.License.LicenseFile.Save(ms, false);
				request.Data = ms.ToArray();
			}
			
			NetworkMessage notUsed;
			return SendMessage(request, timeout, out notUsed);
		}
		
		public NetworkMessageResult NotifyUse(int timeout)
		{
			if (_disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			NetworkMessage notify = new NetworkMessage(NetworkMessageCommand.InUse);
			NetworkMessage notUsed;
			return SendMessage(notify, timeout, out notUsed);
		}

		public NetworkMessageResult ReleaseUse(int timeout)
		{
			if (_disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			// Only FloatingLimit may release; other callers get Failed and nothing is sent.
			if (!Check.CalledByType(typeof(FloatingLimit))) return NetworkMessageResult.Failed;
			
			NetworkMessageResult result;
			TimeoutWrapper t = new TimeoutWrapper(timeout);
			NetworkMessage release = new NetworkMessage(NetworkMessageCommand.ReleaseUse);
			NetworkMessage response;
			
			// The release takes two steps within one budget: the reply carries a ReflectSalt,
			// which has to be echoed back in a ReleaseConfirm.
			result = SendMessage(release, t.RemainingTime, out response);
			if (result != NetworkMessageResult.Success) return result;
			
			NetworkMessage confirm = new NetworkMessage(NetworkMessageCommand.ReleaseConfirm);
			confirm.Values["ReflectSalt"] = response.Values["ReflectSalt"];
			
			NetworkMessage notUsed;
			return SendMessage(confirm, t.RemainingTime, out notUsed);
		}

		/// <summary>
		/// Connects, stamps the message with a fresh salt, the isolation key, the serial number and
		/// the process id, and encrypts it with the session key. It then reads the length-framed
		/// reply, decrypts it, checks the salt echo and maps the reply command to a result. Every
		/// non-success result goes through ReturnResult, which raises Failure.
		/// </summary>
		private NetworkMessageResult SendMessage(NetworkMessage message, int timeout, out NetworkMessage response)
		{
			if (_disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			Check.NotNull(message, "message");
			response = null;
			
			try
			{
				TimeoutWrapper t = new TimeoutWrapper(timeout);

				if (_serverEp == null) return ReturnResult(message.Command, NetworkMessageResult.NoServer);
	
				Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); // Stream type is more reliable
				try
				{
					// Connect
					client.Blocking = true;
					// These socket timeouts bound the blocking calls made later in CloseSocket,
					// where no TimeoutWrapper applies.
					client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
					client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
					client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, 1);
					client.DontFragment = false;
					
					try
					{
						IAsyncResult r = client.BeginConnect(_serverEp, null, null);

						if (!r.AsyncWaitHandle.WaitOne(t.RemainingTime, false)) return ReturnResult(message.Command, NetworkMessageResult.NoServer);
						client.EndConnect(r);
					}
					catch (SocketException ex)
					{
						ReportError("E_UnexpectedValidate", _limit, ex, ErrorSeverity.Low);
						return ReturnResult(message.Command, NetworkMessageResult.NoServer); // No answer
					}
					if (t.Expired) return ReturnResult(message.Command, NetworkMessageResult.Timeout);

					// Send encrypted
					message.Values["Salt"] = Guid.NewGuid().ToString();
					message.Values["IsolationKey"] = _limit.GetIsolationKey();
					message.Values["SerialNumber"] = _limit.License.SerialNumber;
					message.ProcessId = Process.GetCurrentProcess().Id.ToString();

					// The Guid salt set above is new on every send. A decrypted reply that carries
					// a different salt is rejected.
					byte[] buf = message.ToBinary(_sessionKey);
					
					IAsyncResult sendResult = client.BeginSend(buf, 0, buf.Length, SocketFlags.None, null, null);
					if (!sendResult.AsyncWaitHandle.WaitOne(t.RemainingTime, false)) return ReturnResult(message.Command, NetworkMessageResult.Timeout);
					if (client.EndSend(sendResult) != buf.Length) return ReturnResult(message.Command, NetworkMessageResult.CommunicationError);
					if (t.Expired) return ReturnResult(message.Command, NetworkMessageResult.Timeout);
	
					// Read response
					try
					{
						byte[] arr = new byte[4096];
						using (MemoryStream ms = new MemoryStream(4096))
						{
							bool needLength = true;
							int messageLen = 4096;
							// messageLen starts at 4096 only so the loop is entered. After the
							// first chunk, the Int32 at offset 2 of that chunk, in network order,
							// gives the total length. Bytes 00 00 01 2C there mean 300, and
							// reading stops once 300 bytes are buffered.
							while (ms.Length < messageLen)
							{
								IAsyncResult recvResult = client.BeginReceive(arr, 0, arr.Length, SocketFlags.None, null, null);
								if (!recvResult.AsyncWaitHandle.WaitOne(t.RemainingTime, false)) return ReturnResult(message.Command, NetworkMessageResult.Timeout);

								int count = client.EndReceive(recvResult);
								ms.Write(arr, 0, count);

								if (needLength)
								{
									needLength = false;
									messageLen = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(arr, 2));
								}
							}
							
							ms.Position = 0;
							response = NetworkMessage.FromStream(ms);
							CloseSocket(client);
						}
					}
					catch (Exception ex)
					{
						ReportError("E_UnexpectedValidate", _limit, ex, ErrorSeverity.Low);
						return ReturnResult(message.Command, NetworkMessageResult.CommunicationError);
					}

					// Decrypt
					if (!response.IsEncrypted)
					{
						// An unencrypted reply is accepted only as a Reconnect, and only if
						// ReturnReconnect finds its signature valid.
						if (response.Command == NetworkMessageCommand.Reconnect) return ReturnReconnect(message, response);
						return ReturnResult(message.Command, NetworkMessageResult.EncryptionError);
					}

					try
					{
						response = response.Decrypt(_sessionKey);
					}
					catch
					{
						if (response.Command == NetworkMessageCommand.Reconnect)
						{
							return ReturnReconnect(message, response);
						}
						return ReturnResult(message.Command, NetworkMessageResult.EncryptionError);
					}
					// A missing salt passes this check, but then fails as CommunicationError in
					// the Allowed case below.
					if (response.Values["Salt"] != null && response.Values["Salt"] != message.Values["Salt"]) // Mismatch
					{
						return ReturnResult(message.Command, NetworkMessageResult.EncryptionError);
					}
					
					switch(response.Command)
					{
						case NetworkMessageCommand.Allowed:
							if (response.Values["Salt"] != null) return NetworkMessageResult.Success;
							return ReturnResult(response.Command, NetworkMessageResult.CommunicationError);

						case NetworkMessageCommand.Reconnect:
							return ReturnReconnect(message, response);

						case NetworkMessageCommand.NotManaged:
							return ReturnResult(message.Command, NetworkMessageResult.EncryptionError);
							
						default:
							return ReturnResult(message.Command, NetworkMessageResult.Failed);
					}
				}
				finally
				{
					CloseSocket(client);
				}
			}
			catch(Exception x)
			{
				System.Diagnostics.Debug.WriteLine(x.ToString());
				return ReturnResult(message.Command, NetworkMessageResult.CommunicationError);
			}
		}
		
		/// <summary>
		/// A reconnect order must carry a valid signature. Clearing _serverEp makes later sends
		/// return NoServer, which in the heartbeat leads to a new search.
		/// </summary>
		private NetworkMessageResult ReturnReconnect(NetworkMessage message, NetworkMessage response)
		{
			if (!CheckMessage(response)) return ReturnResult(message.Command, NetworkMessageResult.CommunicationError);
			_serverEp = null;
			return ReturnResult(message.Command, NetworkMessageResult.Reconnect);
		}
		
		private NetworkMessageResult ReturnResult(NetworkMessageCommand command, NetworkMessageResult result)
		{
			OnFailure(new NetworkMessageEventArgs(command, result));
			return result;
		}
		
		private void OnFailure(NetworkMessageEventArgs e)
		{
			NetworkMessageEventHandler h = this.Failure;
			if (h != null) h(this, e);
		}

		/// <summary>
		/// Shuts down the send side, drains incoming data until the peer closes, then closes the
		/// socket. Errors are reported rather than thrown, and a connection reset during shutdown
		/// is ignored.
		/// </summary>
		private void CloseSocket(Socket socket)
		{
			if (socket == null) return;
			
			try
			{
				if (socket.Connected)
				{
					try
					{
						socket.Shutdown(SocketShutdown.Send);
					}
					catch (SocketException sx)
					{
						if (sx.ErrorCode != 10054) throw;
					}
		
					if (socket.Connected)
					{
						byte[] arr = new byte[1024];
						while (socket.Receive(arr) > 0) {} // Wait for all data to receive so it won't break teh connection
					}
		
					socket.Shutdown(SocketShutdown.Receive);
				}
				socket.Close();
			}
			catch (Exception ex)
			{
				ReportError("E_UnexpectedValidate", _limit, ex, ErrorSeverity.Low);
			}
		}
		
		internal void Start()
		{
			if (_disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");
			Check.CalledByType(typeof(FloatingLimit));

			lock(SecureLicenseManager.AsyncLock)
			{
				// Under AsyncLock, repeated calls start no second heartbeat thread.
				if (_heartbeatThread == null)
				{
					_heartbeatThread = new Thread(Heartbeat);
					_heartbeatThread.IsBackground = true;
					_heartbeatThread.Start();
					_stopEvent.Reset();
				}
			}
		}

		private void Heartbeat()
		{
			_stoppedEvent.Reset();
			// The interval is RemoteUseTimeout seconds, and never less than one second: 0 gives
			// 1000 ms, and 30 gives 30000 ms.
			int messageDelay = Math.Max(1000, _limit.RemoteUseTimeout * 1000);
			
			while (true)
			{
				if (_stopEvent.WaitOne(messageDelay, false))
				{
					break;
				}
				
				// Within one interval, a failed heartbeat is retried once a second until one
				// succeeds, the interval runs out, or the server is lost.
				TimeoutWrapper t = new TimeoutWrapper(messageDelay);
				
				// Send heartbeat
				NetworkMessage message = new NetworkMessage(NetworkMessageCommand.InUse);
				
				while (!t.Expired && !SendHeartbeat(message) && _serverEp != null) Thread.Sleep(1000);
				
				// The license is reported through OnDelayedValidationFailed and the loop ends. The
				// thread then clears _heartbeatThread so that Start can begin a new one.
				if (t.Expired || _serverEp == null)
				{
					// Server may have gone down
					SecureLicenseManager.OnDelayedValidationFailed(null, new LicenseEventArgs(_limit.License));
					break;
				}
			}
			
			lock(SecureLicenseManager.AsyncLock)
			{
				_heartbeatThread = null;
			}

			_stoppedEvent.Set();
		}
		
		/// <summary>
		/// On NoServer or Reconnect, it calls ReconnectToServer and sends again if that worked and
		/// no retry has been made yet. A second such result still reconnects but ends the loop.
		/// Timeout and every other result give false.
		/// </summary>
		private bool SendHeartbeat(NetworkMessage message)
		{
			try
			{
				NetworkMessage notUsed;
				bool tried = false;
				while (true)
				{
					switch (SendMessage(message, _limit.CheckTimeout * 1000, out notUsed))
					{
						case NetworkMessageResult.Success:
							return true;

						case NetworkMessageResult.Timeout:
							break;

						case NetworkMessageResult.NoServer:
						case NetworkMessageResult.Reconnect:
							if (ReconnectToServer() != NetworkMessageResult.Success || tried) break;
							tried = true;
							continue;
					}
					break;
				}
			}
			catch (Exception ex)
			{
				if (_developerMode && SecureLicenseContext.ResolveContext != null) SecureLicenseContext.ResolveContext.ReportError("E_UnexpectedValidate", _limit, ex, ErrorSeverity.Low);
			}
			
			return false;
		}
		
		/// <summary>
		/// Signals the heartbeat and waits up to timeout for it to exit; if it has not exited by
		/// then, the thread is aborted.
		/// </summary>
		internal void Stop(int timeout)
		{
			if (_disposed) throw new ObjectDisposedException("FloatingLicenseMonitor");

			if (_heartbeatThread != null)
			{
				_stopEvent.Set();
				if (_heartbeatThread != null && !_stoppedEvent.WaitOne(timeout, false))
				{
					try
					{
						_heartbeatThread.Abort();
					}
					catch {}
				}
			}
		}
	}

	/// <summary>
	/// Measures a millisecond budget by wall-clock time from construction. A timeout of 5000 leaves
	/// 3800 after 1200 ms, and 0 with Expired true after 6000 ms. With -1, RemainingTime stays -1,
	/// which the WaitOne calls treat as infinite, and Expired is never true.
	/// </summary>
	internal sealed class TimeoutWrapper
	{
		private DateTime _started;
		private int _timeout;
		
		public TimeoutWrapper(int timeout)
		{
			_timeout = timeout;
			this._started = DateTime.Now;
		}

		public bool Expired
		{
			get { return (_timeout != -1) && (RemainingTime == 0); }
		}

		public int RemainingTime
		{
			get
			{
				if (_timeout == -1) return -1;
				
				DateTime now = DateTime.Now;
				TimeSpan elapsed = now - this._started;
				
				int remaining = _timeout - (int)elapsed.TotalMilliseconds;
				if (remaining < 0)
				{
					return 0;
				}
				return remaining;
			}
		}
	}
}
