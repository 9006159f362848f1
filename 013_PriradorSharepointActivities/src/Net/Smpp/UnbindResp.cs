/*
 * Unbind response that adds nothing beyond its command id.
 */
namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class UnbindResp: PduRespItem
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public UnbindResp() : base(SmppCommandId.UnbindResp)
		{
		}
	}
}
