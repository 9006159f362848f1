namespace Prirador.SharePoint.AlertSendJob.Net.Dns
{
    /// <summary>
    /// Represents a nameserver that was received within a DNS request.
    /// </summary>
    public class NameServer : ResourceRecord
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Prirador.SharePoint.AlertSendJob.Net.Dns.NameServer"/> class.
        /// </summary>
        /// <param name="pointer">The pointer to the nameserver from a pointer.</param>
        internal NameServer(Pointer pointer) : base(pointer)
        {
        }
    }

}
