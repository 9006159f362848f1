namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    /// <summary>
    /// Defines SMPP protocol versions.
    /// </summary>
    public enum SmppProtocolVersion
    {
        /// <summary>
        /// The value is the version byte sent on the wire, 0x34 for version 3.4.
        /// </summary>
        Smpp34 = 0x34,
    }
}
