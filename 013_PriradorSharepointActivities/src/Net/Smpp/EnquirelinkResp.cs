/*
 * Models the SMPP enquire_link response as a PduRespItem that carries only its command id and no
 * parameters of its own.
 */
namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class EnquireLinkResp : PduRespItem
	{
		#region Constructors and Destructor

		public EnquireLinkResp() : base ( SmppCommandId.EnquireLinkResp )
		{
		}
		#endregion

		#region Properties
		#endregion

		#region Methods
		#endregion

		#region Fields
		#endregion
	}
}
