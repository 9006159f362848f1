namespace Prirador.SharePoint.AlertSendJob.Net.Smpp.Optional
{
    // source: SMPP v3.4, Issue 1.2, October 12, 1999, section 5.2.21

    /// <summary>
    /// Defines message validity period options.
    /// </summary>
    public enum MsValidity : byte
    {
        /// <summary>
        /// Byte value carried in the MsValidity optional parameter.
        /// </summary>
        StoreIndefinitely = 0x00,
        PowerDown = 0x01,
        SIDBasedRegistration = 0x02,
        DisplayOnly = 0x03
    }
}
