/*
 * Collects questions and packs them into the wire form of a DNS query. GetMessage writes the
 * 12-byte header, then each question as a label sequence followed by two-byte type and class
 * fields. The id bytes are left zero here because Resolver.SocketLookup overwrites them before
 * every send.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Dns
{
    using System;
    using System.Collections;

    /// <summary>
    /// A DNS request.
    /// </summary>
    public class Request
    {

        /// <summary>
        /// Questions are kept in insertion order; GetMessage emits them in that order and writes
        /// their count into the header.
        /// </summary>
        private ArrayList questions;
        private bool      recursionDesired;
        private Opcode    opcode;

        /// <summary>
        /// Gets or sets a flag indicating whether the nameserver is requested
        /// to query recursively.
        /// </summary>
        public bool RecursionDesired
        {
            set
            {
                recursionDesired = value;
            }

            get
            {
                return recursionDesired;
            }

        }

        /// <summary>
        /// Gets or sets the type of query. 
        /// </summary>
        public Opcode Opcode
        {
            set
            {
                opcode = value;
            }

            get
            {
                return opcode;
            }

        }

        /// <summary>
        /// Constructs a <see cref="Prirador.SharePoint.AlertSendJob.Net.Dns.Request"/> object with default
        /// settings.
        /// </summary>
        public Request()
        {
            recursionDesired = true;
            opcode           = Opcode.StandardQuery;
            questions        = new ArrayList();
        }

        /// <summary>
        /// Adds a question for the nameserver to answer.
        /// </summary>
        /// <param name="question">The question to add.</param>
        /// <exception cref="ArgumentNullException">If <paramref name="question"/> is null.</exception>
        public void AddQuestion(Question question)
        {
            if (question == null)
            {
                throw new ArgumentNullException("question");
            }

            questions.Add(question);
        }
        
        /// <summary>
        /// Packs the request into an array that can sent to the nameserver.
        /// </summary>
        /// <returns>The request.</returns>
        public byte[] GetMessage()
        {
            ArrayList bytes = new ArrayList();
            
            bytes.Add((byte)0); // Id is set to zero
            bytes.Add((byte)0);
            
            // Opcode occupies bits 3 to 6 of the first flags byte and the recursion-desired flag
            // is bit 0. The top bit stays 0, which marks the message as a query.
            bytes.Add((byte)((((byte)opcode)<<3) | (recursionDesired ? 1 : 0)));
            bytes.Add((byte)0);
            
            // The question count is written as a big-endian 16-bit value, high byte first.
            bytes.Add((byte)(questions.Count >> 8));
            bytes.Add((byte)questions.Count);
            
            bytes.Add((byte)0); // ANCount  = 0
            bytes.Add((byte)0);
            
            bytes.Add((byte)0); // NSCount  = 0
            bytes.Add((byte)0);
            
            bytes.Add((byte)0); // ARCount  = 0
            bytes.Add((byte)0);
            
            foreach (Question question in questions)
            {
                Int16ToSequence(bytes,question.Domain);
                
                // Type and class are each written as a zero high byte followed by the low byte of
                // the enum value.
                bytes.Add((byte)0);
                bytes.Add((byte)question.Type);
                
                bytes.Add((byte)0);
                bytes.Add((byte)question.Class);
            }

            
            // ArrayList.CopyTo unboxes each element into the typed array, which works because
            // every element was added as a byte.
            byte[] message = new byte[bytes.Count];
            bytes.CopyTo(message);

            return message;
        }

        /// <summary>
        /// Converts a domain name to a sequence of length-prefixed labels.
        /// </summary>
        /// <param name="bytes">The sequence.</param>
        /// <param name="int16">The domain name to convert.</param>
        private static void Int16ToSequence(ArrayList bytes, string int16)
        {
            int length;
            int pos = 0;

            // Each pass writes one label: its length up to the next dot, then its characters, and
            // the for-increment steps over the dot. "a.bc" becomes 01 'a' 02 'b' 'c' 00. A
            // trailing dot adds no empty label, and an empty name yields only the final 00.
            for (; pos < int16.Length; pos++)
            {
                length = int16.IndexOf('.', pos) - pos;
                
                if (length < 0)
                {
                    length = int16.Length - pos;
                }

                bytes.Add((byte)length);
                
                while (length-- > 0)
                {
                    // Each character is cast to a byte, so only its low eight bits are written.
                    bytes.Add((byte)int16[pos++]);
                }
            }

            // The zero-length root label closes the name.
            bytes.Add((byte)0);
        }
    }

}
