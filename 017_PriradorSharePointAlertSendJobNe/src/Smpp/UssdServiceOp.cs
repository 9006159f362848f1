/*
 * USSD operation codes in which each response or confirm value is its indication or request value
 * plus 0x10.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    public enum UssdServiceOp
    {
        PssdIndication = 0x00,
        PssrIndication = 0x01,
        UssrRequest = 0x02,
        UssnRequest = 0x03,
        PssdResponse = 0x10,
        PssrResponse = 0x11,
        UssrConfirm = 0x12,
        UssnConfirm = 0x13,
    }
}
