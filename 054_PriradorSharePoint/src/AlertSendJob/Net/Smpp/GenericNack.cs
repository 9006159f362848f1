/*
 * Negative acknowledgement PDU. The status constructor stores the error code in the inherited
 * CommandStatus.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    public class GenericNack : PduItem
    {
        public GenericNack() : base(SmppCommandId.GenericNack) { }
        public GenericNack(SmppCommandStatus status) : base(SmppCommandId.GenericNack) 
        {
            this.CommandStatus = status;
        }
    }
}
