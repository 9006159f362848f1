/*
 * Base class for response PDUs; it adds only a DeliverRoute accessor over the same parameter entry
 * the base class uses.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
  public class PduRespItem : PduItem
  {
    public PduRespItem()
    {
    }
    public PduRespItem(SmppCommandId commandId) : base(commandId)
    {
    }
    public string DeliverRoute
    {
      get
      {
        return (this.Parameters.GetString(SmppParameterId.DeliverRoute));
      }
      set
      {
        this.Parameters[SmppParameterId.DeliverRoute] = value;
      }
    }
  }
}
