namespace Prirador.SharePoint.AlertSendJob.Net.Smpp.Optional
{
    // source: SMPP v3.4, Issue 1.2, October 12, 1999, section 5.2.10

    /// <summary>
    /// Defines the privacy level for message privacy options.
    /// </summary>
    public enum PrivacyLevel
    {
        /// <summary>
        /// No underlying type is given, so this is an int enum even though the values fit in one
        /// byte.
        /// </summary>
        Level0 = 0x00,
        Level1 = 0x01,
        Level2 = 0x02,
        Level3 = 0x03,
    }
}
