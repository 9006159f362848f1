namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// Summary description for UnbindResp.
	/// </summary>
	public class UnbindResp : PduRespItem
	{
		/// <summary>
		/// Adds no parameters of its own; only the command id differs.
		/// </summary>
		public UnbindResp() : base( SmppCommandId.UnbindResp )
		{
		}
	}
}
