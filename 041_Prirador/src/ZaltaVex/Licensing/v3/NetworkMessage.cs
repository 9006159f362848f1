/*
 * Builds, serializes and parses a licensing message that carries a command, the sender's machine
 * name and addresses, a timestamp, string key/value pairs, and optional data and checksum blobs.
 * Serialize writes a six-byte header (flags, command, total length) and then a big-endian body,
 * which it encrypts with Rijndael in CBC mode when a key is given. FromBytes, FromStream and the
 * private stream constructor read the same layout back. A message read without a key keeps its raw
 * bytes, and every property guarded by EnsureDecrypted throws until Decrypt is called with a key
 * to produce a readable copy.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Wire layout, with all integers big-endian: byte 0 holds the flags (format 1, plus 128 when
	/// encrypted), byte 1 the command, and bytes 2-5 the total length. Then come the date ticks (8
	/// bytes), the machine name, a one-byte address count with length-prefixed addresses, a
	/// four-byte value count with string pairs, and the data and checksum, each prefixed by a
	/// length where -1 means null.
	/// </summary>
	[Serializable]
	internal sealed class NetworkMessage
	{
		/// <summary>
		/// Serialize writes this into the low bits of the first header byte; the reader never
		/// checks it.
		/// </summary>
		public const int NetworkMessageFormat = 1;
		
		private LicenseCommand _command;
		
		/// <summary>
		/// Holds the raw bytes, header included, of a message read without a key; non-null means
		/// the message is still encrypted.
		/// </summary>
		private byte[] _encrypted;
		
		private readonly string _machineName;
		
		private readonly IPAddress[] _machineAddresses;
		
		private readonly DateTime _date;
		
		private readonly LicenseValuesDictionary _values = new LicenseValuesDictionary();
		
		private byte[] _data;
		
		private byte[] _checksum;
		
		/// <summary>
		/// Captures the local machine's identity when the message is built, so a new message always
		/// describes the sender that built it.
		/// </summary>
		public NetworkMessage()
		{
			IPHostEntry hostEntry = Dns.GetHostEntry(Environment.MachineName);
			this._machineName = Environment.MachineName;
			ArrayList arrayList = new ArrayList();
			byte[] addressBytes;
			foreach (IPAddress iPAddress in hostEntry.AddressList)
			{
				if (!IPAddress.IsLoopback(iPAddress))
				{
					addressBytes = iPAddress.GetAddressBytes();
					if (iPAddress.AddressFamily != AddressFamily.InterNetwork || addressBytes[0] != 169 || addressBytes[1] != 254)
					{
						arrayList.Add(iPAddress);
					}
				}
			}
			this._machineAddresses = (arrayList.ToArray(typeof(IPAddress)) as IPAddress[]);
			this._date = DateTime.UtcNow;
		}
		
		public NetworkMessage(LicenseCommand command) : this()
		{
			this._command = command;
		}
		
		/// <summary>
		/// Parses the layout from the stream's current position; the key decides whether an
		/// encrypted body is decrypted now or stored for Decrypt.
		/// </summary>
		private NetworkMessage(Stream stream, byte[] key)
		{
			this._values = new LicenseValuesDictionary();
			Stream stream2 = null;
			byte[] array = new byte[8];
			byte[] array2 = new byte[255];
			if (stream.Read(array, 0, 6) != 6)
			{
				throw new InvalidOperationException();
			}
			int num = (int)array[0];
			this._command = (LicenseCommand)array[1];
			// Declared total length, including the six header bytes; only the encrypted branch
			// uses it.
			int num2 = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(array, 2));
			if ((num & 128) != 0)
			{
				if (num2 < 6)
				{
					throw new InvalidOperationException("Incomplete message.");
				}
				// Without a key, the header and ciphertext are joined back into one array so
				// Decrypt can later re-parse it through this same constructor; every other field
				// stays unset.
				if (key == null)
				{
					byte[] body = ReadBytes(stream, num2 - 6);
					this._encrypted = new byte[num2];
					Buffer.BlockCopy(array, 0, this._encrypted, 0, 6);
					Buffer.BlockCopy(body, 0, this._encrypted, 6, body.Length);
					return;
				}
				byte[] array3 = ReadBytes(stream, num2 - 6);
				using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
				{
					rijndaelManaged.Padding = PaddingMode.PKCS7;
					rijndaelManaged.Mode = CipherMode.CBC;
					// Uses the same IV and PKCS7 padding as Serialize, so the padding is stripped
					// and the plaintext can be shorter than the ciphertext.
					byte[] array4 = rijndaelManaged.CreateDecryptor(key, new byte[16]).TransformFinalBlock(array3, 0, array3.Length);
					stream2 = new MemoryStream(array4, false);
				}
			}
			else
			{
				// An unencrypted body is read straight from the caller's stream, which the finally
				// block therefore leaves open.
				stream2 = stream;
			}
			try
			{
				stream2.Read(array, 0, 8);
				// The ticks are taken as local time, converted to UTC, and then shifted by the
				// current local-minus-UTC offset.
				DateTime value = new DateTime(IPAddress.NetworkToHostOrder(BitConverter.ToInt64(array, 0)));
				value = value.ToUniversalTime();
				this._date = value.AddHours((DateTime.Now - DateTime.UtcNow).TotalHours);
				this._machineName = ReadString(stream2, ref array2);
				// The count is one byte, and each address carries its own one-byte length, so
				// 4-byte IPv4 and 16-byte IPv6 addresses can be mixed.
				this._machineAddresses = new IPAddress[stream2.ReadByte()];
				int num3;
				byte[] array5;
				for (num3 = 0; num3 < this._machineAddresses.Length; num3++)
				{
					array5 = new byte[stream2.ReadByte()];
					stream2.Read(array5, 0, array5.Length);
					this._machineAddresses[num3] = new IPAddress(array5);
				}
				stream2.Read(array, 0, 4);
				num2 = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(array, 0));
				while (num2 > 0)
				{
					num2--;
					// C# evaluates arguments left to right, so the key string is read before the
					// value string.
					this._values.Add(ReadString(stream2, ref array2), ReadString(stream2, ref array2));
				}
				((IChange)this._values).MakeReadOnly();
				stream2.Read(array, 0, 4);
				num2 = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(array, 0));
				// A length of -1 leaves the field null, while 0 gives an empty array; the checksum
				// below follows the same rule.
				if (num2 != -1)
				{
					this._data = ReadBytes(stream2, num2);
				}
				stream2.Read(array, 0, 4);
				num2 = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(array, 0));
				if (num2 != -1)
				{
					this._checksum = ReadBytes(stream2, num2);
				}
			}
			finally
			{
				// Closes only the MemoryStream that decryption created here.
				if (stream2 != stream)
				{
					stream2.Close();
				}
			}
		}
		
		public LicenseCommand Command
		{
			get
			{
				return this._command;
			}
			set
			{
				// Command may be set while it is None, or set again to the same value; changing an
				// assigned command throws.
				if (this._command != value && this._command != LicenseCommand.None)
				{
					string resource = "E_ReadOnlyProperty";
					object[] args = new object[1];
					args[0] = "Command";
					throw new SecureLicenseException(resource, args);
				}
				this._command = value;
			}
		}
		
		public bool IsEncrypted
		{
			get
			{
				return this._encrypted != null;
			}
		}
		
		public string MachineName
		{
			get
			{
				this.EnsureDecrypted();
				return this._machineName;
			}
		}
		
		/// <summary>
		/// Stored as the "ProcessId" entry of Values, so it is serialized with the other pairs and,
		/// like them, unreadable while encrypted.
		/// </summary>
		public string ProcessId
		{
			get
			{
				return this.Values["ProcessId"];
			}
			set
			{
				this.Values["ProcessId"] = value;
			}
		}
		
		public IPAddress[] MachineAddresses
		{
			get
			{
				this.EnsureDecrypted();
				return this._machineAddresses;
			}
		}
		
		public DateTime Date
		{
			get
			{
				this.EnsureDecrypted();
				return this._date;
			}
		}
		
		public LicenseValuesDictionary Values
		{
			get
			{
				this.EnsureDecrypted();
				return this._values;
			}
		}
		
		public byte[] Data
		{
			get
			{
				this.EnsureDecrypted();
				return this._data;
			}
			set
			{
				this.EnsureDecrypted();
				this._data = value;
			}
		}
		
		public byte[] Checksum
		{
			get
			{
				this.EnsureDecrypted();
				return this._checksum;
			}
			set
			{
				this.EnsureDecrypted();
				this._checksum = value;
			}
		}
		
		/// <summary>
		/// Every property except Command and IsEncrypted calls this guard before touching fields
		/// that an encrypted message never filled.
		/// </summary>
		private void EnsureDecrypted()
		{
			if (this._encrypted != null)
			{
				throw new InvalidOperationException("Network message is still encrypted.");
			}
		}
		
		/// <summary>
		/// Produces bytes that FromBytes reads back with the same key; a null key gives a plaintext
		/// message.
		/// </summary>
		public byte[] Serialize(byte[] key)
		{
			byte[] result;
			using (MemoryStream memoryStream = new MemoryStream())
			{
				// Command must be set to something other than None before serializing.
				if (this._machineName == null || this._machineAddresses == null || this._command == LicenseCommand.None)
				{
					throw new InvalidOperationException("Invalid state.");
				}
				if (this._encrypted != null)
				{
					result = this._encrypted;
				}
				else
				{
					memoryStream.WriteByte((byte)(1 | ((key != null) ? 128 : 0)));
					memoryStream.WriteByte((byte)this._command);
					// Four zero bytes reserve the length slot, which is patched once the final
					// size is known.
					byte[] array = new byte[4];
					memoryStream.Write(array, 0, array.Length);
					array = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(this._date.Ticks));
					memoryStream.Write(array, 0, array.Length);
					WriteString(memoryStream, this._machineName);
					// The address count is written as a single byte.
					memoryStream.WriteByte((byte)this._machineAddresses.Length);
					IPAddress[] machineAddresses = this._machineAddresses;
					for (int i = 0; i < machineAddresses.Length; i++)
					{
						IPAddress iPAddress = machineAddresses[i];
						array = iPAddress.GetAddressBytes();
						memoryStream.WriteByte((byte)array.Length);
						memoryStream.Write(array, 0, array.Length);
					}
					array = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(this._values.Count));
					memoryStream.Write(array, 0, array.Length);
					// Each pair goes through WriteString; a key or value that is not a string is
					// written as null.
					foreach (System.Collections.DictionaryEntry dictionaryEntry in this._values)
					{
						WriteString(memoryStream, dictionaryEntry.Key as string);
						WriteString(memoryStream, dictionaryEntry.Value as string);
					}
					array = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((this._data != null) ? this._data.Length : -1));
					memoryStream.Write(array, 0, array.Length);
					if (this._data != null)
					{
						memoryStream.Write(this._data, 0, this._data.Length);
					}
					array = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((this._checksum != null) ? this._checksum.Length : -1));
					memoryStream.Write(array, 0, array.Length);
					if (this._checksum != null)
					{
						memoryStream.Write(this._checksum, 0, this._checksum.Length);
					}
					byte[] array2 = memoryStream.ToArray();
					if (key == null)
					{
						// For a plain message the length is the whole array, header included. For
						// example, a 70-byte array stores 70.
						array = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(array2.Length));
						Buffer.BlockCopy(array, 0, array2, 2, array.Length);
						result = array2;
					}
					else
					{
						using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
						{
							rijndaelManaged.Padding = PaddingMode.PKCS7;
							rijndaelManaged.Mode = CipherMode.CBC;
							// Only the body after the header is encrypted, so the reader can still
							// see the flags and length. For example, a 64-byte body pads to 80
							// bytes, giving a total of 86.
							byte[] array3 = rijndaelManaged.CreateEncryptor(key, new byte[16]).TransformFinalBlock(array2, 6, array2.Length - 6);
							byte[] array4 = new byte[6 + array3.Length];
							Buffer.BlockCopy(array2, 0, array4, 0, 6);
							array = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(array4.Length));
							Buffer.BlockCopy(array, 0, array4, 2, array.Length);
							Buffer.BlockCopy(array3, 0, array4, 6, array3.Length);
							rijndaelManaged.Clear();
							result = array4;
						}
					}
				}
			}
			return result;
		}
		
		/// <summary>
		/// Writes a four-byte length and then the UTF-8 bytes. Null becomes four 0xFF bytes (-1),
		/// and "ab" becomes 00 00 00 02 61 62.
		/// </summary>
		private static void WriteString(Stream stream, string value)
		{
			if (value == null)
			{
				stream.Write(new byte[]
				{
					255,
					255,
					255,
					255
				}, 0, 4);
				return;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			byte[] array = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytes.Length));
			stream.Write(array, 0, array.Length);
			stream.Write(bytes, 0, bytes.Length);
		}
		
		/// <summary>
		/// Reverses WriteString: a length of -1 returns null. The buffer parameter is not used.
		/// </summary>
		private static string ReadString(Stream stream, ref byte[] buffer)
		{
			byte[] array = new byte[4];
			int num = stream.Read(array, 0, 4);
			if (num != 4)
			{
				throw new InvalidOperationException();
			}
			int num2 = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(array, 0));
			if (num2 == -1)
			{
				return null;
			}
			byte[] bytes = ReadBytes(stream, num2);
			return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
		}
		
		/// <summary>
		/// Returns exactly count bytes or throws "Incomplete message." The loop repeats because
		/// Read may return fewer bytes than asked.
		/// </summary>
		private static byte[] ReadBytes(Stream stream, int count)
		{
			// On seekable streams, a count beyond the bytes left is rejected before anything is
			// allocated; non-seekable streams rely on the loop.
			if (count < 0 || (stream.CanSeek && count > stream.Length - stream.Position))
			{
				throw new InvalidOperationException("Incomplete message.");
			}
			// The chunk is capped at 4096 bytes so memory grows only with bytes actually received.
			// For example, a count of 10000 is read as 4096, 4096 and 1808, or in smaller pieces
			// if Read returns less.
			byte[] chunk = new byte[Math.Min(count, 4096)];
			using (MemoryStream memoryStream = new MemoryStream(chunk.Length))
			{
				int remaining = count;
				while (remaining > 0)
				{
					int read = stream.Read(chunk, 0, Math.Min(remaining, chunk.Length));
					if (read <= 0)
					{
						throw new InvalidOperationException("Incomplete message.");
					}
					memoryStream.Write(chunk, 0, read);
					remaining -= read;
				}
				return memoryStream.ToArray();
			}
		}
		
		/// <summary>
		/// Parses count bytes starting at offset through a read-only stream that is disposed after
		/// parsing.
		/// </summary>
		public static NetworkMessage FromBytes(byte[] data, int offset, int count, byte[] key)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			NetworkMessage result;
			using (MemoryStream memoryStream = new MemoryStream(data, offset, count, false))
			{
				result = new NetworkMessage(memoryStream, key);
			}
			return result;
		}
		
		public static NetworkMessage FromBytes(byte[] data, byte[] key)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			return NetworkMessage.FromBytes(data, 0, data.Length, key);
		}
		
		/// <summary>
		/// Parses from the stream's current position and leaves the stream open for the caller.
		/// </summary>
		public static NetworkMessage FromStream(Stream stream, byte[] key)
		{
			return new NetworkMessage(stream, key);
		}
		
		public override string ToString()
		{
			return string.Format("NetworkMessage ({0})", this._command);
		}
		
		/// <summary>
		/// Re-parses the stored encrypted bytes with the key into a new message, and this instance
		/// stays encrypted. It needs a message read without a key, because on any other message
		/// _encrypted is null and the MemoryStream constructor throws.
		/// </summary>
		public NetworkMessage Decrypt(byte[] key)
		{
			NetworkMessage result;
			using (MemoryStream memoryStream = new MemoryStream(this._encrypted, false))
			{
				result = new NetworkMessage(memoryStream, key);
			}
			return result;
		}
	}
}
