/*
 * Header-only reply to CancelSm, adding no body parameters.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    public class CancelSmResp : PduRespItem
    {
        public CancelSmResp() : base (SmppCommandId.CancelSmResp) { }
    }
}
