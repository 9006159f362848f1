namespace Prirador.SharePoint.AlertSendJob.Net.Dns
{
    /// <summary>
    /// Represents an answer to a request sent by a DNS nameserver.
    /// </summary>
    public class Answer : ResourceRecord
    {
        
        /// <summary>
        /// Initializes a new instance of the <see cref="Prirador.SharePoint.AlertSendJob.Net.Dns.Answer"/> class.
        /// </summary>
        /// <param name="pointer">A pointer to an answer record from a nameserver.</param>
        internal Answer(Pointer pointer) : base(pointer)
        {
        }
    }

}
