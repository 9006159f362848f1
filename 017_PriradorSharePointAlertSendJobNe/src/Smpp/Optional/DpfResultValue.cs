namespace Prirador.SharePoint.AlertSendJob.Net.Smpp.Optional
{
    // source: SMPP v3.4, Issue 1.2, October 12, 1999, section 5.2.25

    public enum DpfResultValue : byte
    {
        /// <summary>
        /// Single byte; only zero and one are named here.
        /// </summary>
        NotSet = 0x00,
        Set = 0x01,
    }
}
