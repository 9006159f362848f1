namespace Prirador.SharePoint.AlertSendJob.Net.Smpp.Optional
{
    // source: SMPP v3.4, Issue 1.2, October 12, 1999, section 5.2.15-5.2.16

    /// <summary>
    /// Defines address subunit values.
    /// </summary>
    public enum AddrSubunit : byte
    {
        /// <summary>
        /// The byte is the subunit value, used for both source and destination subunit parameters.
        /// </summary>
        Unknown = 0x00,
        MSDisplay = 0x01,
        MobileEquipment = 0x02,
        SmartCard = 0x03,
        ExternalUnit = 0x04,
    }
}
