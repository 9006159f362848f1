namespace Prirador.SharePoint.AlertSendJob.Net.Smpp.Optional
{
    /// <summary>
    /// Defines availability status values.
    /// </summary>
    public enum MsAvailabilityStatus : byte
    {
        /// <summary>
        /// Zero means the mobile station is available.
        /// </summary>
        Available = 0x00,
        Denied = 0x01,
        Unavailable = 0x02,
    }
}
