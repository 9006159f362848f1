namespace Prirador.SharePoint.AlertSendJob.Net.Smpp.Optional
{
    // source: SMPP v3.4, Issue 1.2, October 12, 1999, section 5.2.12

    /// <summary>
    /// Defines the message payload types.
    /// </summary>
    public enum PayloadType : byte
    {
        /// <summary>
        /// Zero is the default payload type; any other value marks a different payload.
        /// </summary>
        Default = 0x00,
        WCMPmessage = 0x01,
    }
}
