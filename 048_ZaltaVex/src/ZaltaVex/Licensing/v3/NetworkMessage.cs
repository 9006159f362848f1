/*
 * Builds, serializes, encrypts and parses the binary messages exchanged between machines. A sender
 * uses the command constructor, which records the local machine name, filtered addresses and UTC
 * time, then fills Values, Data and Checksum and calls Serialize. A receiver calls Parse,
 * ParseRange or FromStream, all of which go through the private stream constructor. If that
 * constructor gets an encrypted message and no secret, it keeps the raw bytes, and every getter
 * that calls CheckState throws until Decrypt is called with the key. On the wire, a six-byte plain
 * header (version flags, command, big-endian total length) precedes the body, which is
 * Rijndael-CBC encrypted when a secret is given.
 */
using System;

using System.Collections;

using System.IO;

using System.Text;



using System.Net;

using System.Net.Sockets;



using System.Security.Cryptography;



namespace ZaltaVex.Licensing.v3
{

 #region NetworkMessage

 [Serializable]

 internal sealed class NetworkMessage
 {

  public const int NetworkMessageFormat = 0x01;



  #region Fields



  private MessageType _command = MessageType.Unknown;



  // if _encrypted is not null then message is still encrypted

  // actual message data will be parsed later after it is decrypted

  private byte[] _encrypted;



  // parsed properties



  private string          _machineName;

  private IPAddress[]	    _machineAddresses; // list of local ip addresses, used to determine actual network location of machine calling this method



  /// <summary>
  /// Outgoing messages hold UtcNow; parsed messages hold the sender's ticks after the local-offset
  /// round trip done in the stream constructor.
  /// </summary>
  private DateTime        _date;



  /// <summary>
  /// Readonly reference; the stream constructor switches it to read-only once all pairs are loaded.
  /// </summary>
  private readonly LicenseValuesDictionary _values = new LicenseValuesDictionary();



  /// <summary>
  /// Null is kept apart from an empty array: null goes on the wire as length -1, empty as length 0.
  /// </summary>
  private byte[]					_data  = null;



  private byte[]					_checksum = null;



  #endregion



  /// <summary>

  /// Parameterless constructor used to create NetworkMessage on demand and populate later.

  /// </summary>

  public NetworkMessage()

  {

   // A DNS lookup of the local name runs every time an outgoing message is built, so a failed
   // resolution makes the constructor throw.
   IPHostEntry host = Dns.GetHostEntry(Environment.MachineName);



   _machineName = Environment.MachineName;



   ArrayList addresses = new ArrayList();

   foreach (IPAddress address in host.AddressList)

   {

    // The link-local test below only looks at InterNetwork, so IPv6 addresses are kept whenever
    // they are not loopback.
    if (!IPAddress.IsLoopback(address))

    {

     byte[] b = address.GetAddressBytes();

     if (!(address.AddressFamily == AddressFamily.InterNetwork &&

           b[0] == 169 &&

           b[1] == 254)) // ignore link-local ip addresses

      addresses.Add(address);

    }

   }



   _machineAddresses = addresses.ToArray(typeof(IPAddress)) as IPAddress[];



   _date            = DateTime.UtcNow;

  }



  /// <summary>

  /// Initializes common fields and sets the command.

  /// </summary>

  public NetworkMessage(MessageType command)

   : this()

  {

   // The command is set after this() has filled the machine fields and date.
   _command = command;

  }



  /// <summary>

  /// Decrypts and parses network message.

  /// </summary>

  private NetworkMessage(Stream stream, byte[] sharedSecret)

  {

   Stream messageStream = null;

   // Despite its name, this buffer is eight bytes and is reused for the six-byte header, the
   // eight-byte date and each four-byte count.
   byte[] buffer4 = new byte[8];

   // Starts at 255 bytes and is passed by ref, so when ReadString enlarges it for a longer string,
   // later reads reuse the larger buffer.
   byte[] bufferMaxStr = new byte[byte.MaxValue];



   if (stream.Read(buffer4, 0, 6) != 6) throw new InvalidOperationException();



// byte 0 - versionFlags (version = 0x01, encrypted flag = 0x80)

// byte 1 - Command

// bytes 2-5 - Length, including version/header bytes



   byte versionFlags = buffer4[0];

   _command = (MessageType)buffer4[1];

   // The length is big-endian and counts the header too, so the body is len - 6 bytes.
   int len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer4, 2));



   if ((versionFlags & 0x80) != 0)

   {

    // With no key, the whole message is stored unparsed. Decrypt can later reparse these bytes,
    // and IsEncrypted stays true until then.
    if (sharedSecret == null)

    {

     this._encrypted = new byte[len];



//  Stream will be decrypted later - full message will be written to _encrypted.

     Buffer.BlockCopy(buffer4, 0, this._encrypted, 0, 6);



     stream.Read(this._encrypted, 6, this._encrypted.Length - 6);



     return; // all done here - don't parse encrypted message



    }



    // Ciphertext size is the total minus the header. For example, len 86 gives 80 encrypted bytes.
    byte[] encryptedBytes = new byte[len - 6];

    if (stream.Read(encryptedBytes, 0, encryptedBytes.Length) != encryptedBytes.Length) throw new InvalidOperationException("Incomplete message.");



    using (RijndaelManaged rijndael = new RijndaelManaged())

    {

     rijndael.Padding = PaddingMode.PKCS7;

     rijndael.Mode    = CipherMode.CBC;



     // The IV is sixteen zero bytes, the same as in Serialize. PKCS7 padding is removed, and the
     // plaintext is wrapped in a non-writable MemoryStream.
     using (ICryptoTransform encryptor = rijndael.CreateDecryptor(sharedSecret, new byte[16]))

      messageStream = new MemoryStream(encryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length), false);

    }



    // intentionally fall through to parsing message

   }

   else

   {

    // A plain message is parsed straight from the caller's stream, which the finally block leaves
    // open.
    messageStream = stream;

   }



   try

   {



    messageStream.Read(buffer4, 0, 8);



    // Ticks are big-endian. At a UTC+2 receiver, ticks T become T-2h after ToUniversalTime and
    // about T again after adding the two-hour local offset.
    DateTime date = new DateTime(IPAddress.NetworkToHostOrder(BitConverter.ToInt64(buffer4, 0)));

    date = date.ToUniversalTime();

    this._date = date.AddHours((DateTime.Now - DateTime.UtcNow).TotalHours);

    this._machineName = ReadString(messageStream, ref bufferMaxStr);

    // The address count is a single byte, matching the byte cast in Serialize, so at most 255
    // addresses are read.
    this._machineAddresses = new IPAddress[messageStream.ReadByte()];

    for (int i = 0; i < this._machineAddresses.Length; i++)

    {

     // Each address has its own length prefix (4 for IPv4, 16 for IPv6), and IPAddress picks the
     // family from the array length.
     byte[] b = new byte[messageStream.ReadByte()];

     messageStream.Read(b, 0, b.Length);

     this._machineAddresses[i] = new IPAddress(b);

    }

    messageStream.Read(buffer4, 0, 4);

    int count = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer4, 0));

    while (count-- > 0)

    {

     // C# evaluates arguments left to right, so the key is always read before its value, matching
     // the order Serialize writes them.
     this._values.Add(ReadString(messageStream, ref bufferMaxStr), ReadString(messageStream, ref bufferMaxStr));

    }



    ((IChange) this._values).MakeReadOnly();



    messageStream.Read(buffer4, 0, 4);

    count = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer4, 0));

    // A count of -1 leaves _data null; 0 gives an empty array.
    if (count != -1)

    {

     _data = new byte[count];



     messageStream.Read(_data, 0, count);

    }

    messageStream.Read(buffer4, 0, 4);

    count = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer4, 0));

    if (count != -1)

    {

     _checksum = new byte[count];



     messageStream.Read(_checksum, 0, count);

    }



   }

   finally

   {

    // Only the decrypted MemoryStream is closed here, never the stream the caller passed in.
    if (messageStream != stream) messageStream.Close();

   }

  }



  /// <summary>
  /// Produces a hex dump with 16 bytes per row: a right-aligned decimal offset, the hex bytes with
  /// an extra space after every fourth, then the bytes as characters. For example, count 20 gives
  /// two rows, and the second row pads its last 12 hex cells with blanks.
  /// </summary>
  private static string DisplayValues(byte[] self, int offset, int count, int startdisplayat)

  {

   if (self == null) throw new ArgumentNullException("data");

   // These checks run before any output, so an out-of-range offset or count throws rather than
   // producing a partial dump.
   if (offset > self.Length) throw new ArgumentOutOfRangeException("data", offset, null);

   if ((offset + count) > self.Length) throw new ArgumentOutOfRangeException("data", offset, null);

   if (offset < 0) throw new ArgumentOutOfRangeException("data", offset, null);





   StringBuilder result = new StringBuilder(self.Length * 5); // We need to use 5 characters per byte.

   int end = offset + count;



   for (int block = offset; block < end; block += 16)

   {

    // The label is the buffer position plus startdisplayat. For example, block 16 with
    // startdisplayat 0 prints "      16: ".
    result.AppendFormat("{0,8:}: ", block + startdisplayat);



    for (int textOffset = 0; textOffset < 16; ++textOffset)

    {

     if (block + textOffset < end)

     {

      result.AppendFormat("{0:X2} ", self[block + textOffset]);

     }

     else

     {

      result.Append("   "); // Need three spaces.

     }



     // Insert an extra space after the fourth byte.

     if ((textOffset % 4) == 3)

     {

      result.Append(" ");

     }

    }



    for (int textOffset = 0; textOffset < 16; ++textOffset)

    {

     if (block + textOffset < end)

     {

      // A byte cast to char becomes the code point of the same value, so control characters (0-31
      // and 127-159) print as dots.
      if (Char.IsControl((Char)self[block + textOffset]))

      {

       result.Append(".");

      }

      else

      {

       result.Append((Char)self[block + textOffset]);

      }

     }

     else

     {

      result.Append(" ");

     }

    }



    result.Append(System.Environment.NewLine);

   }



   return result.ToString();

  }



  #region Properties



  /// <summary>

  /// Gets/sets command (operation) request of network message.

  /// </summary>

  public MessageType Command

  {

   get { return _command; }

   set

   {

    // The command may move away from Unknown only once; after that, only assigning the same value
    // is accepted, and any other value throws.
    if (_command != value && _command != MessageType.Unknown) throw new SecureLicenseException("E_ReadOnlyProperty", new Object[] { "Command" });



    _command = value;

   }

  }



  /// <summary>

  /// Gets whether NetworkMessage is still in encrypted form.

  /// </summary>

  public bool IsEncrypted

  {

   // Skips CheckState, so this works on a message that is still encrypted.
   get { return _encrypted != null; }

  }



  /// <summary>

  /// Gets the machine name of the sender of the network message.

  /// </summary>

  public string MachineName

  {

   get

   {

    this.CheckState();



    return _machineName;

   }

  }



  /// <summary>

  /// Gets/sets the process id of the sender of the network message.

  /// </summary>

  public string ProcessId

  {

   // Stored in Values under the "ProcessId" key, so it travels with the other pairs and goes
   // through the CheckState in Values.
   get { return this.Values["ProcessId"]; }

   set { this.Values["ProcessId"] = value; } 

  }

  

  /// <summary>

  /// Gets the local machine IP addresses of the sender of the network message.

  /// </summary>

  public IPAddress[] MachineAddresses

  {

   get 

   {

    this.CheckState();



    return _machineAddresses;

   }

  }



  /// <summary>

  /// Gets the time when network message was created (adjusted to load time skew when received)

  /// </summary>

  public DateTime Date

  {

   get

   {

    this.CheckState();



    return _date;

   }

  }



  /// <summary>

  /// Gets the collection of message values.

  /// </summary>

  /// <remarks>All values are read only - only populated on creation of the message.</remarks>

  public LicenseValuesDictionary Values

  {

   get

   {

    this.CheckState();



    return _values;

   }

  }



  /// <summary>

  /// Gets/sets raw bytes of license being transmitted.

  /// </summary>

  public byte[] Data

  {

   get

   {

    this.CheckState();



    return _data;

   }

   set

   {

    this.CheckState();



    _data = value;

   }

  }



  public byte[] Checksum

  {

   get

   {

    this.CheckState();



    return _checksum;

   }

   set

   {

    this.CheckState();



    _checksum = value;

   }

  }



  /// <summary>
  /// Guards every property backed by parsed data, since a message parsed without a key has none of
  /// those fields filled.
  /// </summary>
  private void CheckState()

  {

   if (_encrypted != null) throw new InvalidOperationException("Network message is still encrypted.");

  }

 

  #endregion



   /// <summary>

  /// Creates byte array of network message.

  /// </summary>

  public byte[] Serialize(byte[] sharedSecret)

  {

   using (MemoryStream stream = new MemoryStream())

   {

    // The machine name, addresses and a known command are required, and these checks come before
    // any bytes are written.
    if (_machineName    == null) throw new InvalidOperationException("Invalid state.");

    if (_machineAddresses == null) throw new InvalidOperationException("Invalid state.");

    if (_command        == MessageType.Unknown)   throw new InvalidOperationException("Invalid state.");



    if (this._encrypted != null) return _encrypted; // just return the original message



// version+flags and command - rest will be filled in below



    stream.WriteByte((byte)(0x01 /* version */ | (sharedSecret != null ? 0x80 /* encrypted flag */ : 0)));

    stream.WriteByte((byte)_command);



    byte[] lenBytes = new byte[4];

    // Four zero bytes reserve the length slot. It is filled in later either in the encrypted
    // result header or in messageBytes at the end.
    stream.Write(lenBytes, 0, lenBytes.Length);



    // Only the ticks are written, not the DateTime kind.
    lenBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(_date.Ticks));

    stream.Write(lenBytes, 0, lenBytes.Length);



    WriteString(stream, _machineName);



    stream.WriteByte((byte)_machineAddresses.Length);



    foreach (IPAddress addr in _machineAddresses)

    {

     lenBytes = addr.GetAddressBytes();



     stream.WriteByte((byte)lenBytes.Length);



     stream.Write(lenBytes, 0, lenBytes.Length);

    }





    // The pair count comes first, then each key followed by its value, each as a length-prefixed
    // string.
    lenBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(_values.Count));

    stream.Write(lenBytes, 0, lenBytes.Length);



    foreach (DictionaryEntry entry in _values)

    {

     WriteString(stream, entry.Key   as string);

     WriteString(stream, entry.Value as string);

    }





    // -1 marks null so the reader can restore null instead of an empty array; the checksum below
    // follows the same rule.
    lenBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((_data == null ? -1 : _data.Length)));

    stream.Write(lenBytes, 0, lenBytes.Length);

    if (_data != null) stream.Write(_data, 0, _data.Length);



    lenBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((_checksum == null ? -1 : _checksum.Length)));

    stream.Write(lenBytes, 0, lenBytes.Length);

    if (_checksum != null) stream.Write(_checksum, 0, _checksum.Length);



    byte[] messageBytes = stream.ToArray();



    if (sharedSecret != null)

    {

     using (RijndaelManaged rijndael = new RijndaelManaged())

     {

      rijndael.Padding = PaddingMode.PKCS7;

      rijndael.Mode    = CipherMode.CBC;



      using (ICryptoTransform encryptor = rijndael.CreateEncryptor(sharedSecret, new byte[16]))

      {

       // Only the bytes after the six-byte header are encrypted, so the receiver can always read
       // the flags, command and length in clear.
       byte[] encryptedBytes = encryptor.TransformFinalBlock(messageBytes, 6, messageBytes.Length - 6);

       byte[] result = new byte[6 + encryptedBytes.Length];



       Buffer.BlockCopy(messageBytes, 0, result, 0, 6);



       // The length covers the header plus the padded ciphertext. For example, a 70-byte message
       // has a 64-byte body; PKCS7 adds a full 16-byte block to a 64-byte input, giving 80 bytes,
       // so the result is 86.
       lenBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(result.Length));

       Buffer.BlockCopy(lenBytes, 0, result, 2, lenBytes.Length);



       Buffer.BlockCopy(encryptedBytes, 0, result, 6, encryptedBytes.Length);



       rijndael.Clear();

       return result;

      }

     }

    }



    // Unencrypted path: the placeholder is overwritten with the full message length, header
    // included.
    lenBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(messageBytes.Length));

    Buffer.BlockCopy(lenBytes, 0, messageBytes, 2, lenBytes.Length);



    return messageBytes;

   }

  }



  /// <summary>
  /// Writes a big-endian length followed by UTF-8 bytes. For example, "ab" becomes 00 00 00 02 61
  /// 62, and null is four 0xFF bytes, which read back as -1.
  /// </summary>
  private static void WriteString(Stream stream, string value)

  {

   if (value == null)

   {

    stream.Write(new byte[4] { 0xFF, 0xFF, 0xFF, 0xFF }, 0, 4);

   }

   else

   {

    byte[] value4 = Encoding.UTF8.GetBytes(value);

    byte[] value5 = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value4.Length));



    stream.Write(value5, 0, value5.Length);

    stream.Write(value4, 0, value4.Length);

   }

  }



  private static string ReadString(Stream stream, ref byte[] buffer)

  {

   byte[] value4 = new byte[4];

   if (stream.Read(value4, 0, 4) != 4) throw new InvalidOperationException();



   int num = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(value4, 0));



   // -1 restores null, while 0 gives an empty string, so the two stay distinct across a round
   // trip.
   if (num == -1) return null;



   // The buffer only grows; a shorter string decodes just the first num bytes of the larger
   // buffer.
   if (buffer.Length < num) buffer = new byte[num];



   stream.Read(buffer, 0, num);



   return Encoding.UTF8.GetString(buffer, 0, num);

  }



  public static NetworkMessage ParseRange(byte[] data, int index, int count, byte[] sharedSecret)

  {

   if (data == null) throw new ArgumentNullException("data");



   // The read-only MemoryStream limits parsing to data[index..index+count], so bytes outside that
   // range are never read.
   using (MemoryStream input = new MemoryStream(data, index, count, false))

   {

    return new NetworkMessage(input, sharedSecret);

   }

  }



  public static NetworkMessage Parse(byte[] data, byte[] sharedSecret)

  {

   if (data == null) throw new ArgumentNullException("data");



   return NetworkMessage.ParseRange(data, 0, data.Length, sharedSecret);

  }



  /// <summary>
  /// Parses directly from the caller's stream without closing it. For a plain message, fields are
  /// read off that stream one by one.
  /// </summary>
  public static NetworkMessage FromStream(Stream stream, byte[] sharedSecret)

  {

   // don't validate network message length since it could be significantly more than fits in memory.



   return new NetworkMessage(stream, sharedSecret);

  }



  public override string ToString()

  {

   // Uses Command, which skips CheckState, so it works on a still-encrypted message too.
   return string.Format("NetworkMessage ({0})", this.Command);

  }



  /// <summary>
  /// Reparses the stored encrypted bytes with the key and returns a new instance, leaving this one
  /// encrypted. Passing null again gives another still-encrypted message.
  /// </summary>
  public NetworkMessage Decrypt(byte[] sharedSecret)

  {

   using (MemoryStream input = new MemoryStream(this._encrypted, false))

   {

    return new NetworkMessage(input, sharedSecret);

   }

  }

 }

 #endregion



}
