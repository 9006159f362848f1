namespace Prirador.SharePoint.AlertSendJob.Net.Smpp.Optional
{
    // source: SMPP v3.4, Issue 1.2, October 12, 1999, section 5.2.15-5.2.16

    /// <summary>
    /// Defines bearer type values.
    /// </summary>
    public enum BearerType : byte
    {
        /// <summary>
        /// Shared by the source and destination bearer type parameters.
        /// </summary>
        Unknown = 0x00,
        SMS = 0x01,
        CircuitSwitchedData = 0x02,
        PacketData = 0x03,
        USSD = 0x04,
        CDPD = 0x05,
        DataTAC = 0x06,
        /// <summary>
        /// FLEX and ReFLEX share one value, so a parsed 0x07 can come back as either name.
        /// </summary>
        FLEX = 0x07, ReFLEX = 0x07,
        CellBroadcast = 0x08,
    }
}
