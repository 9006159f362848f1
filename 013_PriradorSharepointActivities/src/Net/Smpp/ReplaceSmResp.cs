/*
 * Models the SMPP replace_sm response: a PduRespItem with no properties of its own.
 */
namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class ReplaceSmResp : PduRespItem
	{
		#region Constructors and Destructor

		public ReplaceSmResp() : base ( SmppCommandId.ReplaceSmResp )
		{
		}
		#endregion


       
	}
}
