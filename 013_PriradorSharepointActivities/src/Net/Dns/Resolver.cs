/*
 * Performs DNS SRV lookups over UDP. Request serializes a header and its questions into the wire
 * format. Resolver stamps a rolling ID into the first two bytes and sends the query to port 53 of
 * the given server, waiting one second for each reply. It retries on timeout and accepts only a
 * reply with the same ID. Records are read from the reply by DnsReader, a cursor over the byte
 * array. ResourceRecord reads the name, type, class, TTL and data length, decodes SRV data and
 * skips all other data. SRVLookup keeps the SRV answers and sorts them by priority and then by
 * weight.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;

namespace Prirador.Sharepoint.Activities.Net.Dns
{
    #region Exceptions

    /// <summary>
    /// Exception class for NoResponseException
    /// </summary>
    /// <remarks>
    /// Exceptions have to be Serializable
    /// </remarks>
    [Serializable]
    public class NoResponseException : Exception
    {
        /// <summary>
        /// Public constructor
        /// </summary>
        public NoResponseException()
        {
            // nothing to do
        }
        /// <summary>
        /// Public constructor
        /// </summary>
        /// <param name="message">message of the exception</param>
        public NoResponseException(string message) : base(message)
        {
            // nothing to do
        }
        /// <summary>
        /// Public constructor
        /// </summary>
        /// <param name="message">message of the exception</param>
        /// <param name="innerException">inner exception</param>
        public NoResponseException(string message, Exception innerException) : base(message, innerException)
        {
            // nothing to do
        }
        /// <summary>
        /// Constructor to deserialize the exception from a stream
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Steaming context</param>
        protected NoResponseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // nothing to do
        }//protected NoResponseException

    }//class NoResponseException

    /// <summary>
    /// Exception class for InvalidResponseException
    /// </summary>
    /// <remarks>
    /// Exceptions have to be Serializable
    /// </remarks>
    [Serializable]
    public class InvalidResponseException : Exception
    {
        /// <summary>
        /// Public constructor
        /// </summary>
        public InvalidResponseException()
        {
            // nothing to do
        }
        /// <summary>
        /// Public constructor
        /// </summary>
        /// <param name="message">message of the exception</param>
        public InvalidResponseException(string message) : base(message)
        {
            // nothing to do
        }
        /// <summary>
        /// Public constructor
        /// </summary>
        /// <param name="message">message of the exception</param>
        /// <param name="innerException">inner exception</param>
        public InvalidResponseException(string message, Exception innerException) : base(message, innerException)
        {
            // nothing to do
        }
        /// <summary>
        /// Constructor to deserialize the exception from a stream
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Steaming context</param>
        protected InvalidResponseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // nothing to do
        }//protected InvalidResponseException

    }//class InvalidResponseException
    #endregion

    #region MessageParts
    /// <summary>
    /// Represents a pointer that points to a location in a byte array.
    /// </summary>
    /// <remarks>
    /// Performs addition on the offset rather than on the memory address
    /// </remarks>
    internal class DnsReader
    {
        /// <summary>
        /// The byte array is shared by every clone and by every reader made with operator +; only
        /// the offset belongs to each instance.
        /// </summary>
        private byte[] message;
        private int offset;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">The buffer to point to</param>
        /// <param name="offset">The offset in the buffer</param>
        public DnsReader(byte[] message, int offset)
        {
            this.message = message;
            this.offset = offset;
        }

        /// <summary>
        /// Allows access to the offset property
        /// </summary>
        public int Position
        {
            get
            {
                return offset;
            }
            set
            {
                offset = value;
            }
        }

        /// <summary>
        /// Creates a copy of the current pointer
        /// </summary>
        /// <returns>a copy of the current pointer</returns>
        public DnsReader Clone()
        {
            // The copy reads the same array, so moving it leaves this reader's position unchanged.
            return new DnsReader(message, offset);
        }

        /// <summary>
        /// Moves the pointer to the given offset.
        /// </summary>
        /// <param name="value">The new offset</param>
        public void Seek(int value)
        {
            offset = value;
        }

        /// <summary>
        /// Addition operator
        /// </summary>
        /// <returns>A new instance with a modified offset</returns>
        /// <param name="pointer">the instance to increment</param>
        /// <param name="offset">the amount to increment the offset by</param>
        public static DnsReader operator +(DnsReader pointer, int offset)
        {
            // A new reader is returned and the original keeps its offset.
            return new DnsReader(pointer.message, pointer.offset + offset);
        }

        /// <summary>
        /// Retrieves the byte at the current position of the pointer
        /// </summary>
        /// <returns>the next character</returns>
        public byte PeekByte()
        {
            EnsureAvailable();
            return message[offset];
        }

        /// <summary>
        /// Retrieves the next 8-bit unsigned value
        /// </summary>
        /// <returns>The next 8-bit unsigned value</returns>
        public byte ReadByte()
        {
            EnsureAvailable();
            return message[offset++];
        }

        private void EnsureAvailable()
        {
            // Negative offsets are rejected as well, so a bad Seek target fails on the next read
            // instead of indexing outside the array.
            if (offset < 0 || offset >= message.Length)
                throw new InvalidResponseException("Read beyond the end of the DNS message");
        }

        /// <summary>
        /// Retrieves the next 16-bit value
        /// </summary>
        /// <returns>The next 16-bit value</returns>
        public short ReadInt16()
        {
            // The bytes are big-endian, and the left ReadByte runs first, so 0x01 0xBB gives 443.
            // Values of 0x8000 and above come out negative, and callers cast to ushort to recover
            // them.
            return (short)((ReadByte() << 8) | ReadByte());
        }

        /// <summary>
        /// Retrieves the next 32-bit value
        /// </summary>
        /// <returns>The next 32-bit value</returns>
        public int ReadInt32()
        {
            // Each half is cast to ushort before the halves are combined, so the sign of the low
            // half cannot fill the high bits; 0x00 0x00 0x0E 0x10 gives 3600.
            return ((ushort)ReadInt16() << 16) | (ushort)ReadInt16();
        }

        /// <summary>
        /// Retrieves the next character
        /// </summary>
        /// <returns>next character</returns>
        public char ReadChar()
        {
            return (char)ReadByte();
        }

        /// <summary>
        /// Retrieves a domain from the response stream, moves the pointer forward to the end of the parsed data
        /// </summary>
        /// <returns>a domain from the response stream</returns>
        public string ReadDomainName()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            // Plain labels advance this reader itself. After the first pointer, reading goes on in
            // a clone, so the caller's position stays just past the two pointer bytes.
            DnsReader reader = this;
            int jumps = 0;
            int length = 0;
            while ((length = reader.ReadByte()) != 0)
            {
                if ((length & 0xC0) == 0xC0) // pointer, 2 MSBs on
                {
                    // Capping the number of jumps at the message length makes a pointer cycle end
                    // with an exception instead of looping forever.
                    if (++jumps > message.Length)
                        throw new InvalidResponseException("Compression pointer loop in DNS message");
                    // The low six bits of the first byte and the whole second byte form the
                    // target, so 0xC0 0x0C jumps to offset 12.
                    int target = ((length & ~0xC0) << 8) | reader.ReadByte();
                    if (reader == this)
                        reader = Clone();
                    reader.Seek(target);
                    continue;
                }
                while (length-- > 0)
                    builder.Append(reader.ReadChar());
                // A dot is added only when another label or pointer follows, so the name never
                // ends with a dot.
                if (reader.PeekByte() != 0) builder.Append('.');
            }
            return builder.ToString();
        }

    }//class DnsReader
    #endregion

    /// <summary>
    /// Represents a DNS request
    /// </summary>
    public class Request
    {
        /// <summary>
        /// Questions are written to the message in the order they were added.
        /// </summary>
        private ArrayList m_Questions;
        private bool m_RecursionDesired;
        private Opcode m_Opcode;

        /// <summary>
        /// Allows you to do a recursive or a non-recursive request.
        /// </summary>
        public bool RecursionDesired
        {
            get
            {
                return m_RecursionDesired;
            }
            set
            {
                m_RecursionDesired = value;
            }
        }

        /// <summary>
        /// Sets the Form of the Request.
        /// </summary>
        public Opcode Opcode
        {
            get
            {
                return m_Opcode;
            }
            set
            {
                m_Opcode = value;
            }
        }

        /// <summary>
        /// Public constructor. Defaults to Query and recursion desired.
        /// </summary>
        public Request()
        {
            m_RecursionDesired = true;
            m_Opcode = Opcode.StandardQuery;
            m_Questions = new ArrayList();
        }

        /// <summary>
        /// Adds a question to the collection
        /// </summary>
        /// <param name="question">the question</param>
        public void AddQuestion(Question question)
        {
            if (question == null)
                throw new ArgumentNullException("question");
            m_Questions.Add(question);
        }

        /// <summary>
        /// Returns the Request as an array of bytes.
        /// </summary>
        /// <returns>
        /// The request
        /// </returns>
        public byte[] GetMessage()
        {
            // The two ID bytes stay zero here because GetResponse overwrites them on every
            // attempt. The third byte puts the opcode in bits 3 to 6 and RecursionDesired in bit
            // 0, leaving the QR bit clear.
            ArrayList data = new ArrayList();

            // ID
            data.Add((byte)0);
            data.Add((byte)0);

            // QR (0 -> Query)
            // Opcode (0 -> Query)
            // AA -> false
            // TC -> false
            // RD [1 bit]
            data.Add((byte)(((byte)m_Opcode << 3) | (m_RecursionDesired? 1: 0)));

            // RA -> false
            // Z
            // RCODE (0 -> No error)
            data.Add((byte)0);

            // QDCOUNT
            data.Add((byte)(m_Questions.Count >> 8));
            // The question count is written big-endian, high byte first.
            data.Add((byte)(m_Questions.Count));

            // ANCOUNT -> 0
            data.Add((byte)0);
            data.Add((byte)0);

            // NSCOUNT -> 0
            data.Add((byte)0);
            data.Add((byte)0);

            // ARCOUNT -> 0
            data.Add((byte)0);
            data.Add((byte)0);

            // Each question is written as its encoded name followed by a two-byte type and a
            // two-byte class.
            foreach (Question question in m_Questions)
            {
                //
                // QNAME
                //
                AddDomain(data, question.Domain);

                //
                // QTYPE
                //
                data.Add((byte)0);
                // Only the low byte of the type and of the class enum is written, after a zero
                // high byte.
                data.Add((byte)question.Type);

                //
                // QCLASS
                //
                data.Add((byte)0);
                data.Add((byte)question.Class);
            }


            byte[] message = new byte[data.Count];
            // The list holds boxed bytes, and CopyTo unboxes them into the byte array.
            data.CopyTo(message);

            return message;
        }

        //-----

        private static void AddDomain(ArrayList data, string domain)
        {
            // "_sip._tcp.example.com" encodes as 04 _sip 04 _tcp 07 example 03 com 00, and each
            // character is cast straight to a byte.
            int i= 0;
            int labelLength = 0;

            while (i < domain.Length)
            {
                // When no further dot is found the label runs to the end of the string.
                labelLength = (domain.IndexOf('.', i) - i);
                if (labelLength < 0)
                    labelLength = domain.Length - i;

                // The length is written as one byte, so a label longer than 255 characters keeps
                // only the low bits of its length.
                data.Add((byte)labelLength);

                // Index i moves forward by the label length and then skips the dot. A trailing dot
                // ends the loop without adding an empty label, and an empty domain yields only the
                // zero terminator.
                while (labelLength-- > 0)
                    data.Add((byte)domain[i++]);

                // skip the dot
                i++;
            }//while

            // terminating 0 octet
            data.Add((byte)0);
        }//AddDomain



    }//class Request

    /// <summary>
    /// Represents a resource record
    /// </summary>
    public class ResourceRecord
    {
        private readonly string m_Domain;
        private readonly DnsType m_Type;
        private readonly DnsClass m_Class;
        private readonly int m_Ttl;
        /// <summary>
        /// Filled only for SRV records and null for every other type.
        /// </summary>
        private readonly SRVRecord m_Record;

        /// <summary>
        /// The name of the resource
        /// </summary>
        public string Domain
        {
            get
            {
                return m_Domain;
            }
        }

        /// <summary>
        /// The type of the resource record
        /// </summary>
        public DnsType Type
        {
            get
            {
                return m_Type;
            }
        }

        /// <summary>
        /// The class of the record data
        /// </summary>
        public DnsClass Class
        {
            get
            {
                return m_Class;
            }
        }

        /// <summary>
        /// The time to live in seconds that the resource record may be cached before it should be discarded
        /// </summary>
        public int Ttl
        {
            get
            {
                return m_Ttl;
            }
        }

        /// <summary>
        /// Will contain the SRV record data for SRV resource records; otherwise null
        /// </summary>
        public SRVRecord Record
        {
            get
            {
                return m_Record;
            }
        }

        /// <summary>
        /// Fields are read in wire order while the shared reader advances, so the caller's reader
        /// ends at the start of the next record.
        /// </summary>
        internal ResourceRecord(DnsReader offset)
        {
            // DOMAIN
            m_Domain = offset.ReadDomainName();

            // TYPE
            m_Type = (DnsType)offset.ReadInt16();

            // CLASS
            m_Class = (DnsClass)offset.ReadInt16();

            // TTL
            m_Ttl = offset.ReadInt32();

            // The data length is read as a signed 16-bit value and used only to skip data that is
            // not SRV.
            int length = offset.ReadInt16();
            switch (m_Type)
            {
                case DnsType.SRV:
                    // SRV data is parsed field by field instead of skipping by length.
                    m_Record = new SRVRecord(offset);
                    break;

                default:
                    offset.Position += length;
                    break;
            }//switch
        }//ResourceRecord

    }//ResourceRecord

    /// <summary>
    /// Represents a DNS answer
    /// </summary>
    public class Answer : ResourceRecord
    {
        internal Answer(DnsReader offset) : base(offset)
        {
            // nothing to do
        }
    }

    /// <summary>
    /// Represents a name server
    /// </summary>
    public class NameServer : ResourceRecord
    {
        internal NameServer(DnsReader offset) : base(offset)
        {
            // nothing to do
        }
    }

    /// <summary>
    /// Represtens an additional record
    /// </summary>
    public class AdditionalRecord : ResourceRecord
    {
        internal AdditionalRecord(DnsReader offset) : base(offset)
        {
            // nothing to do
        }
    }

    /// <summary>
    /// Represents a SRV resource
    /// </summary>
    public class SRVRecord : IComparable
    {
        private int m_Priority;
        private int m_Weight;
        private int m_Port;
        private string m_Target;

        /// <summary>
        /// Priority, weight and port are unsigned 16-bit values, so port bytes 0x13 0xC4 give 5060.
        /// The target name can use compression pointers.
        /// </summary>
        internal SRVRecord(DnsReader offset)
        {
            m_Priority = (ushort)offset.ReadInt16();
            m_Weight = (ushort)offset.ReadInt16();
            m_Port = (ushort)offset.ReadInt16();
            m_Target = offset.ReadDomainName();
        }

        /// <summary>
        /// The priority of the target host. Lower the number the higher the preference
        /// </summary>
        public int Priority
        {
            get
            {
                return m_Priority;
            }
        }

        /// <summary>
        /// Weight, used to load balance multiple records with the same priority
        /// </summary>
        public int Weight
        {
            get
            {
                return m_Weight;
            }
        }

        /// <summary>
        /// Port the service is running on
        /// </summary>
        public int Port
        {
            get
            {
                return m_Port;
            }
        }

        /// <summary>
        /// Domain of the of the host
        /// </summary>
        public string Target
        {
            get
            {
                return m_Target;
            }
        }

        /// <summary>
        /// Returns the record itself as a string.
        /// </summary>
        /// <returns>
        /// A string representation of itself.
        /// </returns>
        public override string ToString()
        {
            // Each field goes on its own indented line, which starts with a newline.
            string content = "\n   priority   = {0}\n   weight     = {1}\n   port       = {2}\n   target     = {3}";

            return string.Format(content, m_Priority, m_Weight, m_Port, m_Target);
        }//ToString

        #region IComparable Members

        /// <summary>
        /// Compares to SRV records as described by RFC 2782
        /// </summary>
        /// <param name="obj">object to compare to</param>
        /// <returns>less than zero if preferred or less weighted than compared record, zero when equal, more
        /// than zero if less preferred or more weighted than compared record
        /// </returns>
        public int CompareTo(object obj)
        {
            // obj must be an SRVRecord, because the cast throws for any other type.
            SRVRecord record = (SRVRecord)obj;
            // A lower priority sorts first; with equal priorities a higher weight sorts first. So
            // (10, 60) comes before (10, 20), and both come before (20, 90).
            if (m_Priority < record.m_Priority)
                return -1;
			
            if (m_Priority > record.m_Priority)
                return 1;

            // so priority is equal, now check weight

            if (m_Weight > record.m_Weight)
                return -1;

            if (m_Weight < record.m_Weight)
                return 1;

            return 0;
        }//CompareTo

        #endregion

    }//class SRVRecord

    /// <summary>
    /// The resolver class performs DNS lookups
    /// </summary>
    public sealed class Resolver
    {
        const int c_dnsPort = 53;
        const int c_defaultRetries = 2;
        const int c_defaultReceiveTimeout = 1000;	// 1 second

        /// <summary>
        /// One static counter is shared by all lookups and grows by one after every send attempt.
        /// </summary>
        private static int s_ID;

        private Resolver() {} // this class will not be instantiated

        /// <summary>
        /// Performs a lookup on the given name.
        /// </summary>
        /// <param name="domain">Domain name</param>
        /// <param name="dnsServer">DNS Server</param>
        /// <returns>
        /// </returns>
        public static SRVRecord[] SRVLookup(string domain, IPAddress dnsServer)
        {
            if (domain == null)
                throw new ArgumentNullException("domain");
            if (dnsServer == null)
                throw new ArgumentNullException("dnsServer");

            Request request = new Request();
            // The single question asks for SRV records in class IN.
            request.AddQuestion(new Question(domain, DnsType.SRV, DnsClass.IN));

            Response response = Lookup(request, dnsServer);
            if (response == null)
                return null;

            ArrayList list = new ArrayList();
            // Answers of any type other than SRV are discarded.
            foreach (Answer answer in response.Answers)
            {		
                if (answer.Type == DnsType.SRV)
                    list.Add(answer.Record);
            }
            // Array.Sort orders the records through SRVRecord.CompareTo, which puts the preferred
            // targets first.
            SRVRecord[] records = new SRVRecord[list.Count];
            list.CopyTo(records);

            // For SRV records it is important to sort the records based on their priority 
            // and weight
            Array.Sort(records);
			
            return records;
        }//SRVLookup

        /// <summary>
        /// Lookup
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="dnsServer">dnsServer</param>
        /// <returns>
        /// </returns>
        public static Response Lookup(Request request, IPAddress dnsServer)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            if (dnsServer == null)
                throw new ArgumentNullException("dnsServer");

            // Queries always go to port 53 of the given server.
            IPEndPoint endpoint = new IPEndPoint(dnsServer, c_dnsPort);
            byte[] message = request.GetMessage();

            byte[] response = Resolver.GetResponse(endpoint, message); 
            // The reply buffer is always the 512-byte array filled by GetResponse.
            return new Response(response);
        }//Lookup

        //-----

        /// <summary>
        /// Retrieves the answer from the server
        /// </summary>
        private static byte[] GetResponse(IPEndPoint server, byte[] message)
        {
            // Only timeouts count as attempts, giving at most three timed-out sends before
            // NoResponseException. A reply with the wrong ID leaves the count unchanged and sends
            // again with a new ID.
            int attempts = 0;
            while (attempts <= Resolver.c_defaultRetries)
            {
                // The low 16 bits of the counter are written big-endian into the ID field.
                message[0] = (byte)(s_ID >> 8);
                message[1] = (byte)(s_ID);
 
                Socket socket = 
                    new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                // The one-second receive timeout turns a missing reply into a SocketException,
                // which the loop counts as a failed attempt.
                socket.SetSocketOption(SocketOptionLevel.Socket, 
                    SocketOptionName.ReceiveTimeout, c_defaultReceiveTimeout);
                    
                socket.SendTo(message, message.Length, SocketFlags.None, server);

                byte[] response = new byte[512];
                try
                {
                    socket.Receive(response);
				
                    // Only the ID is matched, so a late reply to an earlier attempt is ignored
                    // because that attempt used a different ID.
                    if (response[0] == message[0] && response[1] == message[1])
                        return response;

                    // ignore when it is not an answer to this question
                }
                catch (SocketException) // receive timeout
                {
                    attempts++;
                    continue;
                }
                finally
                {
                    // The finally block runs on return, continue and fall-through alike, so every
                    // attempt consumes an ID and closes its socket.
                    s_ID++;
                    socket.Close();
                }
            }
            throw new NoResponseException();
        }//GetResponse
    }//Resolver

}//Prirador.Sharepoint.Activities.Net.DNS
