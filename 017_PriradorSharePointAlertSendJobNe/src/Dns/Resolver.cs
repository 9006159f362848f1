/*
 * Performs DNS lookups over UDP against a server the caller chooses. SRVLookup builds a single SRV
 * question, Lookup packs it, and SocketLookup sends it and waits for a reply carrying the same id.
 * The raw bytes are then parsed into a Response, whose SRV answers are collected and sorted. Only
 * the static methods can be used, since the constructor is private.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Dns
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Collections;

    /// <summary>
    /// The DNS resolver class provides simple methods for performing DNS lookups. 
    /// </summary>
    public sealed class Resolver
    {
        private const int PORT        = 53; // NameServer port #
        private const int RETRIES     = 2;  // # of retries
        private const int TIMEOUT     = 1000;
        /// <summary>
        /// Shared counter stamped into the id bytes of each attempt and advanced after every
        /// attempt, whether it succeeded or not.
        /// </summary>
        private static  int sequenceId;

        /// <summary>
        /// Initializes a new instance of the <see cref="Resolver"/> class.
        /// </summary>
        private Resolver()
        {
        }

     

        
        /// <summary>
        /// Performs a DNS SRV lookup on a domain and lists the available DNS records.
        /// </summary>
        /// <param name="domain">The name of the domain to look up.</param>
        /// <param name="dnsServer">The address of the DNS server to use.</param> 
        /// <returns>The SRV records for the domain.</returns>
        /// <exception cref="System.ArgumentNullException">If <paramref name="domain"/>
        /// is null.</exception>
        /// <exception cref="System.ArgumentNullException">If <paramref name="dnsServer"/>
        /// is null.</exception>
        public static SRVRecord[] SRVLookup(string domain, IPAddress dnsServer)
        {
            if (domain == null)
            {
                throw new ArgumentNullException("domain");
            }

            if (dnsServer == null)
            {
                throw new ArgumentNullException("dnsServer");
            }

            Request request = new Request();
            request.AddQuestion(new Question(domain, DnsType.SRV, DnsClass.IN));

            Response response = Lookup(request, dnsServer);

            if (response == null)
            {
                return null;
            }

            ArrayList list = new ArrayList();
            // Answers of any other type are dropped, so a reply without SRV answers yields an
            // empty array rather than null.
            foreach (Answer answer in response.Answers)
            {
                if (answer.Type == DnsType.SRV)
                {
                    list.Add(answer.Record);
                }
            }

            SRVRecord[] records = new SRVRecord[list.Count];
            list.CopyTo(records);
            // Array.Sort uses SRVRecord.CompareTo: lowest priority first, and within equal
            // priority the higher weight first.
            Array.Sort(records);

            return records;
        }

        /// <summary>
        /// Executes the specified request and returns the response.
        /// </summary>
        /// <param name="request">The request to execute.</param>
        /// <param name="dnsServer">The address of the DNS server to use.</param> 
        /// <returns>The response.</returns>
        /// <exception cref="System.ArgumentNullException">If <paramref name="request"/>
        /// is null.</exception>
        /// <exception cref="System.ArgumentNullException">If <paramref name="dnsServer"/>
        /// is null.</exception>
        public static Response Lookup(Request request, IPAddress dnsServer)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (dnsServer == null)
            {
                throw new ArgumentNullException("dnsServer");
            }

            IPEndPoint endpoint = new IPEndPoint(dnsServer, PORT);

            // **********************************************************
            // Create a socket to use for the request/receive lifecycle.
            // The reason a connectionless socket is used with timeouts
            // is that the DNS protocol states that requests are only
            // attempted twice before failure so a TCP based connection
            // would be overkill in this situation.
            // **********************************************************
            
            byte[] requestBytes = request.GetMessage();
            // Throws NoResponseException if no matching reply arrives within the allowed attempts.
            byte[] responseBytes = SocketLookup(endpoint,requestBytes);
            
            //--- build and return a DNS response
            return new Response(responseBytes);
        }

        /// <summary>
        /// Performs a socket lookup.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="requestBytes">The request bytes.</param>
        /// <returns>The response bytes.</returns>
        private static byte[] SocketLookup(IPEndPoint endpoint, byte[] requestBytes)
        {
   
            // The counter advances only on a timeout, so with RETRIES at 2 up to three attempts
            // may time out before giving up. A reply with the wrong id does not count and simply
            // starts another attempt.
            for (int times = 0; times <= RETRIES; )
            {
                //------ Add/modify the sequence id
                requestBytes[0] = (byte)(sequenceId>>8);
                // Together with the line above, this writes the id big-endian: sequenceId 300
                // gives bytes 0x01 0x2C. Higher bits are dropped, so ids repeat every 65536
                // attempts.
                requestBytes[1] = (byte)(sequenceId);
                 

                // Each attempt opens a new IPv4 UDP socket, so the server address must be IPv4,
                // and each attempt waits at most TIMEOUT milliseconds for a reply.
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, TIMEOUT);

                //--- issue request
                socket.SendTo(requestBytes, requestBytes.Length, SocketFlags.None, endpoint);

                //--- get response
                byte[] buffer = new byte[512];

                try
                {
                    // Receive fills the 512-byte buffer, the classic size limit for DNS over UDP.
                    // The whole buffer, including any unused trailing zeros, is what gets
                    // returned.
                    socket.Receive(buffer);
                    // Matching id bytes tie the reply to this attempt; a late answer to an earlier
                    // attempt carries an older id and is ignored.
                    if (buffer[0] == requestBytes[0] && buffer[1] == requestBytes[1])
                    {
                        return buffer;
                    }
                }
                catch (SocketException)
                {
                    // timed out, try again
                    times++;
                }
                finally
                {
                    // Advancing in finally gives the next attempt a fresh id whatever happened.
                    // The socket is closed on every path, including a successful return.
                    sequenceId++;
                    socket.Close();
                }
            }

            // clients resolver(s) should try the request more than once before failing

            throw new NoResponseException();
        }
    }

}
