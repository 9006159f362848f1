/*
 * Models an SMPP enquire_link request: a PduItem with only its command id.
 */
namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class EnquireLink : PduItem
	{
		#region Constructors and Destructor

		public EnquireLink() : base ( SmppCommandId.EnquireLink )
		{
		}
		#endregion

	}
}
