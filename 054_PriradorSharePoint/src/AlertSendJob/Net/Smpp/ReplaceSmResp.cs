/*
 * Response PDU for a replace request; it adds no properties beyond its base.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
  public class ReplaceSmResp : PduRespItem
  {
    public ReplaceSmResp() : base(SmppCommandId.ReplaceSmResp)
    {
    }
  }
}
