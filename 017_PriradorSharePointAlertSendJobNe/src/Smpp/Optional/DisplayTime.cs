namespace Prirador.SharePoint.AlertSendJob.Net.Smpp.Optional
{
    // source: SMPP v3.4, Issue 1.2, October 12, 1999, section 5.2.23

    /// <summary>
    /// Defines display time vaues.
    /// </summary>
    public enum DisplayTime : byte
    {
        /// <summary>
        /// Byte value carried in the DisplayTime optional parameter.
        /// </summary>
        Temporary = 0x00,
        Default = 0x01,
        Invoke = 0x02,
    }
}
