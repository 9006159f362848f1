/*
 * Converts a licensing message to and from a binary wire format and identifies the machine that
 * created it. Each message has a six-byte header (format byte, command byte, big-endian total
 * length) followed by a body: creation ticks, host name, host addresses, string key/value pairs,
 * an optional data block and an optional checksum. ToBinary writes the body to a memory stream,
 * then either patches the length into the header or encrypts everything after the header with
 * Rijndael CBC. The private stream constructor reverses this. A message that is encrypted and read
 * without a key keeps only its raw bytes, and its other properties throw until Decrypt is called
 * with the key.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using System.Net.Sockets;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	public sealed class NetworkMessage
	{
		/// <summary>
		/// Format identifier written in the low bits of the first header byte; ToBinary ORs in 0x80
		/// when the body is encrypted.
		/// </summary>
		public const int NetworkMessageFormat = 0x01;
		private NetworkMessageCommand _command;
		/// <summary>
		/// Raw received bytes, header included, kept when an encrypted message is read without a
		/// key; non-null is what IsEncrypted and AssertNotEncrypted test.
		/// </summary>
		private byte[] _encrypted;

		private readonly string _machineName;
		private readonly IPAddress[] _machineAddresses;
		private readonly DateTime _date;
		private readonly LicenseValuesDictionary _values = new LicenseValuesDictionary();
		private byte[] _data;
		private byte[] _checksum;

		#region Constructors
		/// <summary>
		/// Builds an outgoing message stamped with the local host name, its routable addresses and
		/// the current UTC time.
		/// </summary>
		public NetworkMessage() {
			IPHostEntry hostEntry = Dns.GetHostEntry(Environment.MachineName);

			_machineName = Environment.MachineName;

			ArrayList machineAddresses = new ArrayList();
			foreach (IPAddress addr in hostEntry.AddressList) {
				if (IPAddress.IsLoopback(addr)) continue;
				
				byte[] addrBits = addr.GetAddressBytes();
				// Skips IPv4 link-local 169.254.x.x addresses as well as loopback, so only
				// addresses reachable from other hosts are sent.
				if (addr.AddressFamily == AddressFamily.InterNetwork && addrBits[0] == 169 && addrBits[1] == 254) continue;

				machineAddresses.Add(addr);
			}

			_machineAddresses = machineAddresses.ToArray(typeof(IPAddress)) as IPAddress[];
			_date = DateTime.UtcNow;
		}

		public NetworkMessage(NetworkMessageCommand command) : this() {
			_command = command;
		}

		/// <summary>
		/// Parses one message from the stream's current position; key may be null, in which case an
		/// encrypted body is stored unparsed.
		/// </summary>
		private NetworkMessage(Stream stream, byte[] key) {
			Stream readStream = null;

			byte[] buffer = new byte[8];
			byte[] buffer255 = new byte[255];
			int read = stream.Read(buffer, 0, 6);
			if (read != 6) throw new InvalidOperationException();

			int messageFormat = buffer[0];
			_command = (NetworkMessageCommand)buffer[1];
			// The length counts the whole message including the six header bytes, so a length of
			// 54 leaves 48 bytes of ciphertext.
			int length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 2));
			if ((messageFormat & 0x80) != 0) {
				if (key == null) {
					// Copies the header back in front of the remaining bytes so that Decrypt can
					// later parse the complete message again.
					_encrypted = new byte[length];
					Buffer.BlockCopy(buffer, 0, _encrypted, 0, 6);
					stream.Read(_encrypted, 6, _encrypted.Length - 6);
					return;
				}

				byte[] crypted = new byte[length - 6];
				if (stream.Read(crypted, 0, crypted.Length) != crypted.Length) throw new InvalidOperationException("Incomplete message.");
				using (RijndaelManaged rijndael = new RijndaelManaged()) {
					rijndael.Padding = PaddingMode.PKCS7;
					rijndael.Mode = CipherMode.CBC;
					// Key and a zero-filled 16-byte IV must match what ToBinary used, or
					// TransformFinalBlock fails on the padding.
					ICryptoTransform transform = rijndael.CreateDecryptor(key, new byte[16]);
					byte[] decrypted = transform.TransformFinalBlock(crypted, 0, crypted.Length);
					readStream = new MemoryStream(decrypted, false);
				}
			} else {
				// Plain bodies are read straight from the caller's stream, which the finally block
				// leaves open.
				readStream = stream;
			}

			try {
				readStream.Read(buffer, 0, 8);
				_date = new DateTime(IPAddress.NetworkToHostOrder(BitConverter.ToInt64(buffer, 0)));
				_date = _date.ToUniversalTime();
				// ToUniversalTime treats the unspecified value as local time and shifts it; adding
				// the current local-UTC offset shifts it back. For example, at UTC+2 it first
				// subtracts two hours and then adds two.
				_date = _date.AddHours((DateTime.Now - DateTime.UtcNow).TotalHours);

				_machineName = ReadString(readStream, ref buffer255);
				// Address count is a single byte, and each address is prefixed by its own length
				// byte (4 for IPv4, 16 for IPv6).
				_machineAddresses = new IPAddress[readStream.ReadByte()];
				for (int machineAddressIndex = 0; machineAddressIndex < _machineAddresses.Length; machineAddressIndex++) {
					byte[] addressByte = new byte[readStream.ReadByte()];
					readStream.Read(addressByte, 0, addressByte.Length);
					_machineAddresses[machineAddressIndex] = new IPAddress(addressByte);
				}

				readStream.Read(buffer, 0, 4);
				int count = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 0));
				while (count > 0) {
					count--;
					// Key is read before value, in the same order that ToBinary writes each pair.
					_values.Add(ReadString(readStream, ref buffer255), ReadString(readStream, ref buffer255));
				}
				((IChange)_values).MakeReadOnly();

				readStream.Read(buffer, 0, 4);
				count = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 0));
				// A count of -1 marks a null block; ToBinary writes -1 when _data is null, and the
				// checksum below uses the same rule.
				if (count != -1) {
					_data = new byte[count];
					readStream.Read(_data, 0, count);
				}

				readStream.Read(buffer, 0, 4);
				count = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 0));
				if (count != -1) {
					_checksum = new byte[count];
					readStream.Read(_checksum, 0, count);
				}
			} finally {
				// Closes only the MemoryStream created for decrypted content, never the caller's
				// stream.
				if (readStream != stream) readStream.Close();
			}
		}
		#endregion

		#region Static methods
		/// <summary>
		/// Formats a hex dump with 16 bytes per line: the offset plus indexAdjustment right-aligned
		/// to eight characters, the hex bytes with an extra space after every fourth, then the same
		/// bytes as characters with control codes shown as dots. For example, 20 bytes give two
		/// lines, and the second pads its 12 missing bytes with blanks.
		/// </summary>
		private static string GetDumpString(byte[] data, int offset, int count, int indexAdjustment) {
			if (data == null) throw new ArgumentNullException("data");
			if (offset > data.Length || (offset + count) > data.Length || offset < 0) throw new ArgumentOutOfRangeException("data", offset, null);

			StringBuilder dumpBuilder = new StringBuilder(data.Length * 5);
			int dataCount = offset + count;
			for (int dataOffset = offset; dataOffset < dataCount; dataOffset+=16) {
				dumpBuilder.AppendFormat("{0,8:}: ", dataOffset + indexAdjustment);
				for (int charOffset = 0; charOffset < 16; charOffset++) {
					if ((dataOffset + charOffset) < dataCount) dumpBuilder.AppendFormat("{0:X2} ", data[dataOffset + charOffset]);
					else dumpBuilder.Append("   ");
					if ((charOffset % 4) == 3) dumpBuilder.Append(" ");
				}
				for (int charOffset = 0; charOffset < 16; charOffset++) {
					if ((dataOffset + charOffset) < dataCount) {
						if (Char.IsControl((char)data[dataOffset + charOffset])) dumpBuilder.Append(".");
						else dumpBuilder.Append((char)data[dataOffset + charOffset]);
					} else {
						dumpBuilder.Append(" ");
					}
				}
				dumpBuilder.Append(Environment.NewLine);
			}

			return dumpBuilder.ToString();
		}
		#endregion

		#region Properties
		public NetworkMessageCommand Command {
			get { return _command; }
			set {
				// The command can be set once from NotSet, and setting the same value again is
				// allowed; any other change throws.
				if (_command != value && _command != NetworkMessageCommand.NotSet) throw new SecureLicenseException("E_ReadOnlyProperty", "Command");
				_command = value;
			}
		}

		public bool IsEncrypted {
			get {
				return _encrypted != null;
			}
		}

		public string MachineName {
			get {
				AssertNotEncrypted();
				return _machineName;
			}
		}

		/// <summary>
		/// Stored as an ordinary entry under "ProcessId", so it travels with the other values.
		/// </summary>
		public string ProcessId {
			get { return Values["ProcessId"]; }
			set { Values["ProcessId"] = value; }
		}

		public IPAddress[] MachineAddresses {
			get {
				AssertNotEncrypted();
				return _machineAddresses;
			}
		}

		public DateTime Date {
			get {
				AssertNotEncrypted();
				return _date;
			}
		}

		public LicenseValuesDictionary Values {
			get {
				AssertNotEncrypted();
				return _values;
			}
		}

		public byte[] Data {
			get {
				AssertNotEncrypted();
				return _data;
			}
			set {
				AssertNotEncrypted();
				_data = value;
			}
		}

		public byte[] Checksum {
			get {
				AssertNotEncrypted();
				return _checksum;
			}
			set {
				AssertNotEncrypted();
				_checksum = value;
			}
		}

		private void AssertNotEncrypted() {
			if (_encrypted != null) throw new InvalidOperationException("Network message is still encrypted.");
		}
		#endregion

		/// <summary>
		/// Requires a machine name, addresses and a command; a message still encrypted from reading
		/// is returned byte-for-byte and the key is ignored.
		/// </summary>
		public byte[] ToBinary(byte[] key) {
			using (MemoryStream outputStream = new MemoryStream()) {
				if (_machineName == null || _machineAddresses == null || _command == NetworkMessageCommand.NotSet) throw new InvalidOperationException("Invalid state.");

				if (_encrypted != null) return _encrypted;

				outputStream.WriteByte((byte)(NetworkMessageFormat | (key == null ? 0 : 0x80)));
				outputStream.WriteByte((byte)_command);
				byte[] buffer = new byte[4];
				// Four placeholder bytes reserve room for the total length, which is patched in
				// once the final size is known.
				outputStream.Write(buffer, 0, buffer.Length);
				buffer = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(_date.Ticks));
				outputStream.Write(buffer, 0, buffer.Length);
				WriteString(outputStream, _machineName);
				// Written as a single byte, matching the one-byte count the reader expects.
				outputStream.WriteByte((byte)_machineAddresses.Length);
				foreach (IPAddress address in _machineAddresses) {
					buffer = address.GetAddressBytes();
					outputStream.WriteByte((byte)buffer.Length);
					outputStream.Write(buffer, 0, buffer.Length);
				}
				buffer = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(_values.Count));
				outputStream.Write(buffer, 0, buffer.Length);
				// Entries that are not strings are written as null and come back as null after
				// reading.
				foreach (DictionaryEntry entry in _values) {
					WriteString(outputStream, entry.Key as string);
					WriteString(outputStream, entry.Value as string);
				}
				buffer = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(_data == null ? -1 : _data.Length));
				outputStream.Write(buffer, 0, buffer.Length);
				if (_data != null) outputStream.Write(_data, 0, _data.Length);
				buffer = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(_checksum == null ? -1 : _checksum.Length));
				outputStream.Write(buffer, 0, buffer.Length);
				if (_checksum != null) outputStream.Write(_checksum, 0, _checksum.Length);

				byte[] output = outputStream.ToArray();
				if (key != null) {
					using (RijndaelManaged rijndael = new RijndaelManaged()) {
						rijndael.Padding = PaddingMode.PKCS7;
						rijndael.Mode = CipherMode.CBC;
						// Only the bytes after the header are encrypted, so a reader can take the
						// format flag and the length from the clear header. With PKCS7 and 16-byte
						// blocks, a 40-byte body becomes 48 bytes, making 54 in total.
						byte[] crypted = rijndael.CreateEncryptor(key, new byte[16]).TransformFinalBlock(output, 6, output.Length - 6);
						byte[] encoded = new byte[6 + crypted.Length];
						Buffer.BlockCopy(output, 0, encoded, 0, 6);
						// The length is recomputed for the encrypted form because padding changes
						// the size.
						buffer = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(encoded.Length));
						Buffer.BlockCopy(buffer, 0, encoded, 2, buffer.Length);
						Buffer.BlockCopy(crypted, 0, encoded, 6, crypted.Length);
						rijndael.Clear();
						return encoded;
					}
				}
				else {
					buffer = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(output.Length));
					Buffer.BlockCopy(buffer, 0, output, 2, buffer.Length);
					return output;
				}
			}
		}

		private static void WriteString(Stream stm, string value) {
			if (value == null) {
				// A null string is written as length -1, which ReadString turns back into null.
				stm.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, 0, 4);
			} else {
				byte[] valueBytes = Encoding.UTF8.GetBytes(value);
				byte[] length = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(valueBytes.Length));
				stm.Write(length, 0, length.Length);
				stm.Write(valueBytes, 0, valueBytes.Length);
			}
		}

		/// <summary>
		/// readBuffer is passed by ref so that a buffer enlarged for a long string is reused by the
		/// caller's later reads.
		/// </summary>
		private static string ReadString(Stream stm, ref byte[] readBuffer) {
			byte[] length = new byte[4];
			int read = stm.Read(length, 0, 4);
			if (read != 4) throw new InvalidOperationException();

			int valueLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(length, 0));
			if (valueLength == -1) return null;

			// The buffer grows only when the string is longer than it is, so the buffer may hold
			// stale bytes past valueLength; only valueLength bytes are decoded.
			if (readBuffer.Length < valueLength) readBuffer = new byte[valueLength];
			stm.Read(readBuffer, 0, valueLength);
			return Encoding.UTF8.GetString(readBuffer, 0, valueLength);
		}

		public static NetworkMessage FromBinary(byte[] data, int offset, int count, byte[] key) {
			if (data == null) throw new ArgumentNullException("data");

			// Parses only the given slice of data and ignores any bytes past the first message.
			using (MemoryStream stm = new MemoryStream(data, offset, count, false)) return new NetworkMessage(stm, key);
		}

		public static NetworkMessage FromBinary(byte[] data, byte[] key) {
			if (data == null) throw new ArgumentNullException("data");
			return FromBinary(data, 0, data.Length, key);
		}

		/// <summary>
		/// Leaves the stream open and positioned just after the message it read.
		/// </summary>
		public static NetworkMessage FromStream(Stream stream, byte[] key) {
			return new NetworkMessage(stream, key);
		}

		public override string ToString() {
			return String.Format("NetworkMessage ({0})", _command);
		}

		#region Encryption
		public NetworkMessage Decrypt(byte[] key) {
			// Re-parses the stored raw bytes from their header onward, this time with a key, and
			// returns a new readable message.
			using (MemoryStream inputStream = new MemoryStream(_encrypted, false)) return new NetworkMessage(inputStream, key);
		}
		#endregion
	}

	/// <summary>
	/// Carries the command and result of a network message to event handlers; both properties stay
	/// writable after construction.
	/// </summary>
	public class NetworkMessageEventArgs : System.EventArgs
	{
		private NetworkMessageCommand _command;
		private NetworkMessageResult _result;

		public NetworkMessageEventArgs()
		{

		}

		public NetworkMessageEventArgs(NetworkMessageCommand command, NetworkMessageResult result)
		{
			_command = command;
			_result = result;
		}

		public NetworkMessageCommand Command {
			get { return _command; }
			set { _command = value; }
		}

		public NetworkMessageResult Result {
			get { return _result;}
			set { _result = value; }
		}
	}
}
