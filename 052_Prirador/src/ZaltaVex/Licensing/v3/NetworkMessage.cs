/*
 * Builds, serializes and parses the binary messages exchanged between licensing client and server.
 * Each message is a 6-byte header (a version byte whose 0x80 bit flags encryption, a command byte
 * and a big-endian total length) followed by a body holding the date, machine name and addresses,
 * key-value pairs, server data and checksum. The public constructors capture the local machine
 * name, its non-loopback addresses and the UTC time. Serialize writes the body and, given a key,
 * Rijndael-CBC encrypts everything after the header. Parse, ParseSegment and FromStream all go
 * through the private stream constructor. Without a key, an encrypted message is kept as raw
 * bytes, its body accessors throw through Check, and Decrypt later re-parses those bytes with a
 * key.
 */
using System;
using System.Text;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.IO;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Provides client-server message exchange support.
    /// </summary>
    [Serializable]
    internal sealed class NetworkMessage
    {
        #region Format

        // A message has the following format (for unencrypted version 1.00)
        //
        // (1 byte)  Version
        // (1 byte)  Message Type
        // (4 bytes) Message Length
        //

        // A standard unencrypted v1 message has the following format:
        //
        // (8 bytes) Date
        // (…)       Machine Name
        // (1 byte)  Machine Addresses Count
        // (…)       Machine Addresses
        // (4 bytes) Key-Value Pairs Count
        // (…)       Key-Values Pairs
        // (4 bytes) Server Data Length
        // (…)       Server Data
        // (4 bytes) Checksum Length
        // (…)       Checksum
        //
        // An encrypted v1 message is exactly like an unencrypted one, except that the data following the
        // Message Length field is encrypted and the IV is excluded:
        //
        // (…) Block encrypted using the following data content:
        //
        //     (8 bytes)  Date
        //     (…)        Machine Name
        //     (1 byte)   Machine Addresses Count
        //     (…)        Machine Addresses
        //     (4 bytes)  Key-Value Pairs Count
        //     (…)        Key-Values Pairs
        //     (4 bytes)  Server Data Length
        //     (…)        Server Data
        //     (4 bytes)  Checksum Length
        //     (…)        Checksum

        // Basic strings use the following format:
        //
        // (4 bytes) String length, -1 if null.
        // (…)       UTF-8 encoded string data.
        
        #endregion

        #region Message Format Version

        public const int NetworkMessageFormat = 1;

        #endregion

        #region Fields

        /// <summary>
        /// Set by a constructor or from a header; the Command setter refuses to replace a
        /// non-default value with a different one.
        /// </summary>
        private NetworkMessageCommand _command;
        /// <summary>
        /// Non-null only when an encrypted message was parsed without a key; it holds the whole
        /// message including its 6-byte header, and while it is set every body accessor throws
        /// through Check.
        /// </summary>
        private byte[] _encrypted;
        private readonly string _machineName;
        /// <summary>
        /// The public constructor fills this with non-loopback, non-169.254 addresses; the wire
        /// format stores the count in one byte and each address as a length byte plus its raw bytes
        /// (4 for IPv4, 16 for IPv6).
        /// </summary>
        private readonly IPAddress[] _machineAddresses;
        private readonly DateTime _date;
        private readonly LicenseValuesDictionary _values = new LicenseValuesDictionary();
        /// <summary>
        /// _data and _checksum stay null when the wire length is -1, while a length of 0 yields an
        /// empty array, so null and empty survive a round trip as different values.
        /// </summary>
        private byte[] _data;
        private byte[] _checksum;

        #endregion

        #region Constructor

        /// <summary>
        /// Captures the local machine identity at construction; Dns.GetHostEntry performs a name
        /// lookup, so building a message involves resolving the machine's own name.
        /// </summary>
        public NetworkMessage()
        {
            IPHostEntry hostInfo = Dns.GetHostEntry(Environment.MachineName);

            _machineName = Environment.MachineName;
            ArrayList machineAddresses = new ArrayList();

            foreach (IPAddress address in hostInfo.AddressList)
                if (!IPAddress.IsLoopback(address))
                {
                    byte[] addressBytes = address.GetAddressBytes();
                    if (!(address.AddressFamily == AddressFamily.InterNetwork &&
                            addressBytes[0] == 169 && addressBytes[1] == 254))
                        machineAddresses.Add(address);
                }

            _machineAddresses = machineAddresses.ToArray(typeof(IPAddress)) as IPAddress[];
            // Kept in UTC; Serialize writes these ticks big-endian.
            _date = DateTime.UtcNow;
        }

        /// <summary>
        /// Serialize rejects the default command, so the command must be supplied here or through
        /// the Command setter first.
        /// </summary>
        public NetworkMessage(NetworkMessageCommand command) : this()
        {
            _command = command;
        }

        /// <summary>
        /// Reads exactly one message from dataStream and leaves the caller's stream open; a null
        /// key means an encrypted message is stored without being decrypted.
        /// </summary>
        private NetworkMessage(Stream dataStream, byte[] key)
        {
            Stream baseStream = null;
            // Reused for the 6-byte header, the 8-byte date and each 4-byte count.
            byte[] buffer = new byte[8];
            byte[] strData = new byte[255];

            // The header is version, command, then a big-endian Int32 total length that includes
            // these 6 bytes, which is why any length below 6 is rejected.
            if (dataStream.Read(buffer, 0, 6) != 6)
                throw new InvalidOperationException();

            byte message_version = buffer[0];
            _command = (NetworkMessageCommand) buffer[1];
            int message_length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 2));
            if (message_length < 6)
                throw new InvalidOperationException("Invalid message length.");

            // Is encrypted?

            if ((message_version & 0x80) != 0)
            {
                // Double-deserialization

                if (key == null)
                {
                    // Read all bytes

                    byte[] remainder = ReadBytes(dataStream, message_length - 6);
                    // The header bytes are copied back in front of the ciphertext so that
                    // _encrypted matches the received message byte for byte; e.g. a length of 54
                    // gives 6 header bytes plus 48 ciphertext bytes.
                    _encrypted = new byte[message_length];
                    Buffer.BlockCopy(buffer, 0, _encrypted, 0, 6);
                    Buffer.BlockCopy(remainder, 0, _encrypted, 6, remainder.Length);

                    // Returning here leaves every body field unset, so only Command, IsEncrypted,
                    // ToString and Decrypt can be used on this instance.
                    return;
                }

                byte[] cryptData = ReadBytes(dataStream, message_length - 6);

                using (RijndaelManaged provider = new RijndaelManaged())
                {
                    provider.Padding = PaddingMode.PKCS7;
                    provider.Mode = CipherMode.CBC;
                    // Must match Serialize: same key, CBC, PKCS7 and an IV of 16 zero bytes; a
                    // wrong key normally surfaces as a CryptographicException from the padding
                    // check in TransformFinalBlock.
                    ICryptoTransform cryptor = provider.CreateDecryptor(key, new byte[16]);
                    // The decrypted body is read from this MemoryStream, which the finally block
                    // closes.
                    baseStream = new MemoryStream(cryptor.TransformFinalBlock(cryptData, 0, cryptData.Length), false);
                }
            }
            else
                baseStream = dataStream;

            try
            {
                baseStream.Read(buffer, 0, 8);

                DateTime date = new DateTime(
                    IPAddress.NetworkToHostOrder(BitConverter.ToInt64(buffer, 0)));
                // The parsed DateTime has Unspecified kind, so ToUniversalTime treats it as local
                // and shifts it by the local offset, and the lines below add the receiver's
                // current local-minus-UTC hours back; e.g. at UTC+2 the value moves back 2 hours
                // and then forward 2 hours.
                date = date.ToUniversalTime();
                DateTime now = DateTime.Now;
                DateTime nowUtc = DateTime.UtcNow;
                _date = date.AddHours((now - nowUtc).TotalHours);
                _machineName = ReadString(baseStream, ref strData);
                // The count is a single byte, so a message carries 0 to 255 addresses.
                _machineAddresses = new IPAddress[baseStream.ReadByte()];

                for (int i = 0; i < _machineAddresses.Length; i++)
                {
                    // Each address is preceded by its own one-byte length, normally 4 or 16.
                    byte[] addressBytes = new byte[baseStream.ReadByte()];
                    baseStream.Read(addressBytes, 0, addressBytes.Length);
                    _machineAddresses[i] = new IPAddress(addressBytes);
                }

                baseStream.Read(buffer, 0, 4);
                int nValues = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 0));

                // Each pair is two length-prefixed strings; the key is read before the value
                // because C# evaluates arguments left to right.
                while (nValues > 0)
                {
                    nValues--;
                    _values.Add(ReadString(baseStream, ref strData), ReadString(baseStream, ref strData));
                }
                ((IChange) _values).Commit();

                baseStream.Read(buffer, 0, 4);
                nValues = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 0));
                // -1 marks a null payload; the checksum below uses the same scheme.
                if (nValues != -1)
                    _data = ReadBytes(baseStream, nValues);

                baseStream.Read(buffer, 0, 4);
                nValues = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 0));
                if (nValues != -1)
                    _checksum = ReadBytes(baseStream, nValues);
            }
            finally
            {
                // Closes only the decryption MemoryStream, never the caller's stream.
                if (!ReferenceEquals(baseStream, dataStream))
                    baseStream.Close();
            }
        }

        /// <summary>
        /// Formats bytes as a hex dump: each row shows position plus offset right-aligned in 8
        /// characters, then 16 hex bytes with an extra space after every fourth, then the same
        /// bytes as characters, with control characters shown as dots.
        /// </summary>
        private static string ToHexa(byte[] data, int start, int count, int offset)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // start equal to data.Length with count 0 passes and returns an empty string; a
            // negative count puts max below start, so no rows are produced.
            if (start > data.Length || start + count > data.Length || start < 0)
                throw new ArgumentOutOfRangeException("data", start, null);

            StringBuilder build = new StringBuilder(data.Length*5);
            int max = start + count;
            int position;

            // E.g. with start 0 and count 20, row one covers bytes 0-15 and row two covers bytes
            // 16-19, followed by 12 blank three-space slots so the character column still lines
            // up.
            for (position = start; position < max; position += 16)
            {
                build.AppendFormat("{0,8:}: ", position + offset);

                for (int index = 0; index < 16; index++)
                {
                    if (position + index < max)
                        build.AppendFormat("{0:X2} ", data[position + index]);
                    else
                        build.Append("   ");
                    if (index % 4 == 3)
                        build.Append(" ");
                }

                for (int index = 0; index < 16; index++)
                {
                    if (position + index < max)
                    {
                        if (Char.IsControl((char) data[position + index]))
                            build.Append('.');
                        else
                            build.Append((char) data[position + index]);
                    }
                    else
                        build.Append(" ");
                }

                build.Append(Environment.NewLine);
            }

            return build.ToString();
        }

        #endregion

        #region Properties

        public NetworkMessageCommand Command
        {
            set
            {
                // Write-once: the default value may be replaced and reassigning the current value
                // is allowed, but changing a command that is already set throws.
                if (_command != value && _command != default(NetworkMessageCommand))
                    throw new SecureLicenseException("E_ReadOnlyProperty", "Command");
                _command = value;
            }
            get { return _command; }
        }

        /// <summary>
        /// True for a message parsed from encrypted bytes without a key; this instance stays
        /// encrypted, while Decrypt returns a separate readable one.
        /// </summary>
        public bool IsEncrypted
        {
            get { return _encrypted != null; }
        }

        public string MachineName
        {
            get
            {
                Check();
                return _machineName;
            }
        }

        /// <summary>
        /// Stored as an ordinary entry under the ProcessId key, so it is serialized with the other
        /// pairs and throws like Values while the message is encrypted.
        /// </summary>
        public string ProcessId
        {
            get { return Values["ProcessId"]; }
            set { Values["ProcessId"] = value; }
        }

        public IPAddress[] MachineAddresses
        {
            get
            {
                Check();
                return _machineAddresses;
            }
        }

        public DateTime Date
        {
            get
            {
                Check();
                return _date;
            }
        }

        public LicenseValuesDictionary Values
        {
            get
            {
                Check();
                return _values;
            }
        }

        public byte[] Data
        {
            set
            {
                Check();
                _data = value;
            }
            get
            {
                Check();
                return _data;
            }
        }

        public byte[] Checksum
        {
            set
            {
                Check();
                _checksum = value;
            }
            get
            {
                Check();
                return _checksum;
            }
        }

        /// <summary>
        /// Guards every body accessor, so a message parsed without a key must go through Decrypt
        /// before its body can be read.
        /// </summary>
        private void Check()
        {
            if (_encrypted != null)
                throw new InvalidOperationException("Network message is still encrypted.");
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds the 6-byte header with a zero length placeholder, writes the body fields in the
        /// documented order, then either encrypts the body or patches the length in place.
        /// </summary>
        public byte[] Serialize(byte[] key)
        {
            using (MemoryStream data = new MemoryStream())
            {
                // A non-default command is required, so a message built with the parameterless
                // constructor must have Command set first.
                if (_machineName == null || _machineAddresses == null || _command == default(NetworkMessageCommand))
                    throw new InvalidOperationException("Invalid state.");

                if (_encrypted != null)
                    return _encrypted;

                // Write version and format

                data.WriteByte((byte) (NetworkMessageFormat | (key != null ? 0x80 : 0)));
                // The byte just written is 1, or 0x81 when a key is given, matching the parser's
                // 0x80 test; the command follows as a single byte.
                data.WriteByte((byte) _command);
                // Four zero bytes reserve the length field at offset 2; it is overwritten once the
                // final size is known.
                byte[] buffer = new byte[4];
                data.Write(buffer, 0, buffer.Length);

                buffer = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(_date.Ticks));
                data.Write(buffer, 0, buffer.Length);
                WriteString(data, _machineName);
                // The count is cast to one byte, which is the width the parser reads back.
                data.WriteByte((byte) _machineAddresses.Length);

                foreach (IPAddress address in _machineAddresses)
                {
                    buffer = address.GetAddressBytes();
                    data.WriteByte((byte) buffer.Length);
                    data.Write(buffer, 0, buffer.Length);
                }

                // The pair count is a big-endian Int32, followed by each key and value through
                // WriteString; because of the as casts, non-string entries are written as null.
                buffer = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(_values.Count));
                data.Write(buffer, 0, buffer.Length);

                foreach (DictionaryEntry entry in _values)
                {
                    WriteString(data, entry.Key as string);
                    WriteString(data, entry.Value as string);
                }

                // Writes -1 for a null payload so the parser can restore null rather than an empty
                // array.
                buffer = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(_data == null ? -1 : _data.Length));
                data.Write(buffer, 0, buffer.Length);
                if (_data != null)
                    data.Write(_data, 0, _data.Length);

                buffer = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(_checksum == null ? -1 : _checksum.Length));
                data.Write(buffer, 0, buffer.Length);
                if (_checksum != null)
                    data.Write(_checksum, 0, _checksum.Length);

                // Crypt if needed.

                byte[] final_data = data.ToArray();
                // Only the bytes after the header are encrypted, so the receiver can read version,
                // command and length before decrypting.
                if (key != null)
                {
                    using (RijndaelManaged provider = new RijndaelManaged())
                    {
                        provider.Padding = PaddingMode.PKCS7;
                        provider.Mode = CipherMode.CBC;

                        ICryptoTransform cryptor = provider.CreateEncryptor(key, new byte[16]);
                        // PKCS7 always adds padding to whole 16-byte blocks, so a 100-byte body
                        // becomes 112 bytes and a 112-byte body becomes 128.
                        byte[] cryptData = cryptor.TransformFinalBlock(final_data, 6, final_data.Length - 6);

                        byte[] semifinal_data = new byte[6 + cryptData.Length];
                        Buffer.BlockCopy(final_data, 0, semifinal_data, 0, 6);
                        // The length written here counts header plus ciphertext, e.g. 6 + 112 =
                        // 118, which is the value the parser reads and checks against its 6-byte
                        // minimum.
                        buffer = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(semifinal_data.Length));
                        Buffer.BlockCopy(buffer, 0, semifinal_data, 2, buffer.Length);
                        Buffer.BlockCopy(cryptData, 0, semifinal_data, 6, cryptData.Length);
                        provider.Clear();

                        return semifinal_data;
                    }
                }

                // Patch size

                buffer = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(final_data.Length));
                // For an unencrypted message the length is the whole array, header included.
                Buffer.BlockCopy(buffer, 0, final_data, 2, buffer.Length);

                return final_data;
            }
        }

        /// <summary>
        /// Length-prefixed UTF-8: a big-endian Int32 byte count followed by the bytes, e.g. "abc"
        /// becomes 00 00 00 03 61 62 63, while null becomes four 0xFF bytes, which read back as -1.
        /// </summary>
        private static void WriteString(Stream stream, string @string)
        {
            if (@string == null)
            {
                stream.Write(new byte[] {255, 255, 255, 255}, 0, 4);
                return;
            }

            byte[] encodedString = Encoding.UTF8.GetBytes(@string);
            byte[] length = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(encodedString.Length));
            stream.Write(length, 0, length.Length);
            stream.Write(encodedString, 0, encodedString.Length);
        }

        /// <summary>
        /// Mirror of WriteString: -1 returns null, any other negative length is rejected by
        /// ReadBytes, and 0 yields an empty string.
        /// </summary>
        private static string ReadString(Stream stream, ref byte[] buffer)
        {
            byte[] intbuffer = new byte[4];

            if (stream.Read(intbuffer, 0, 4) != 4)
                throw new InvalidOperationException();
            int length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(intbuffer, 0));
            if (length == -1)
                return null;

            byte[] encodedString = ReadBytes(stream, length);
            return Encoding.UTF8.GetString(encodedString, 0, encodedString.Length);
        }

        /// <summary>
        /// Reads exactly length bytes, looping because Stream.Read may return fewer than requested;
        /// it throws on a negative length, on a seekable stream too short for the claimed length,
        /// or when the stream ends before all bytes arrive.
        /// </summary>
        private static byte[] ReadBytes(Stream stream, int length)
        {
            if (length < 0)
                throw new InvalidOperationException("Invalid length.");
            if (stream.CanSeek && length > stream.Length - stream.Position)
                throw new InvalidOperationException("Incomplete message.");

            using (MemoryStream result = new MemoryStream())
            {
                // Chunks are capped at 81920 bytes; a length of 0 allocates an empty chunk, skips
                // the loop and returns an empty array.
                byte[] chunk = new byte[Math.Min(length, 81920)];
                int remaining = length;
                while (remaining > 0)
                {
                    int read = stream.Read(chunk, 0, Math.Min(remaining, chunk.Length));
                    if (read <= 0)
                        throw new InvalidOperationException("Incomplete message.");
                    result.Write(chunk, 0, read);
                    remaining -= read;
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Reads one message from the slice of count bytes at start through a read-only
        /// MemoryStream; bytes after the fields it reads are ignored.
        /// </summary>
        public static NetworkMessage ParseSegment(byte[] data, int start, int count, byte[] key)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            using (MemoryStream stream = new MemoryStream(data, start, count, false))
                return new NetworkMessage(stream, key);
        }

        public static NetworkMessage Parse(byte[] data, byte[] key)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            return ParseSegment(data, 0, data.Length, key);
        }

        /// <summary>
        /// Reads one message from the stream's current position; the stream stays open and is left
        /// positioned after the fields just read.
        /// </summary>
        public static NetworkMessage FromStream(Stream stream, byte[] key)
        {
            return new NetworkMessage(stream, key);
        }

        /// <summary>
        /// Uses only _command, so it works on a message that is still encrypted.
        /// </summary>
        public override string ToString()
        {
            return string.Format("NetworkMessage ({0})", _command);
        }

        #endregion

        /// <summary>
        /// Re-parses the stored encrypted bytes, header included, with the given key and returns a
        /// new instance; the current one stays encrypted.
        /// </summary>
        public NetworkMessage Decrypt(byte[] key)
        {
            using (MemoryStream stream = new MemoryStream(_encrypted, false))
            {
                return new NetworkMessage(stream, key);
            }
        }
    }

}
