namespace Prirador.SharePoint.AlertSendJob.Net.Smpp.Optional
{
    // source: SMPP v3.4, Issue 1.2, October 12, 1999, section 5.2.19

    /// <summary>
    /// Defines language indicator values.
    /// </summary>
    public enum LanguageIndicator : byte
    {
        /// <summary>
        /// Byte value carried in the LanguageIndicator parameter; zero means no language was given.
        /// </summary>
        Unspecified = 0x00,
        English = 0x01,
        French = 0x02,
        Spanish = 0x03,
        German = 0x04,
        Portuguese = 0x05,
    }
}
