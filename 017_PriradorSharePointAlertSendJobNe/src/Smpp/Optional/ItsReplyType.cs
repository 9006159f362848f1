namespace Prirador.SharePoint.AlertSendJob.Net.Smpp.Optional
{
    // source: SMPP v3.4, Issue 1.2, October 12, 1999, section 5.3.2.18

    /// <summary>
    /// Defines the reponse types requested from the ESME which is used by most interactive services.
    /// </summary>
    public enum ItsReplyType : byte
    {
        /// <summary>
        /// Byte value carried in the ItsReplyType optional parameter; values run without gaps from
        /// 0x00 to 0x08.
        /// </summary>
        Digit = 0x00,
        Number = 0x01,
        Telephone = 0x02,
        Password = 0x03,
        CharacterLine = 0x04,
        Menu = 0x05,
        Date = 0x06,
        Time = 0x07,
        Continue = 0x08,
    }
}
