/*
 * Models an SMPP generic_nack PDU. The second constructor also sets the inherited CommandStatus to
 * the given status.
 */
namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class GenericNack : PduItem
	{

		#region	Constructors and Destructor

		public GenericNack() : base ( SmppCommandId.GenericNack )
		{
		}

		public GenericNack(SmppCommandStatus status) : base ( SmppCommandId.GenericNack )
		{
			CommandStatus = status;
		}

		#endregion
	}
}
