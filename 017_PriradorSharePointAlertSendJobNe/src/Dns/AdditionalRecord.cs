namespace Prirador.SharePoint.AlertSendJob.Net.Dns
{
    /// <summary>
    /// Represents an additional record obtained during a DNS lookup.
    /// </summary>
    public class AdditionalRecord : ResourceRecord
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Prirador.SharePoint.AlertSendJob.Net.Dns.AdditionalRecord"/> class.
        /// </summary>
        /// <param name="pointer">The pointer to the additional record from a 
        /// nameserver.</param>
        internal AdditionalRecord(Pointer pointer) : base(pointer)
        {
        }
    }

}
