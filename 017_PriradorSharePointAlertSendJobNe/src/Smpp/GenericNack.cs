/*
 * A PDU with the generic_nack command id; the second constructor also sets the inherited
 * CommandStatus.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	public class GenericNack : PduItem
	{
		/// <summary>
		/// Creates GenericNack PDU item.
		/// </summary>
		public GenericNack()
			: base(SmppCommandId.GenericNack)
		{
		}
		public GenericNack(SmppCommandStatus commandStatus)
			: base(SmppCommandId.GenericNack)
		{
			this.CommandStatus = commandStatus;
		}
	}
}
