/*
 * Base for reply PDUs. Its DeliverRoute, declared with new, reads and writes the same entry as
 * PduItem's, so both views always agree.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    public class PduRespItem : PduItem
    {
        public PduRespItem() { }

        public PduRespItem(SmppCommandId CommandId) : base(CommandId) { }

        public new string DeliverRoute
        {
            get
            {
                return Parameters.GetString(SmppParameterId.DeliverRoute);
            }
            set
            {
                Parameters[SmppParameterId.DeliverRoute] = value;
            }
        }
    }
}
