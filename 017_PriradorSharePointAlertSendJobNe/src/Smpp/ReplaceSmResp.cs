namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// The replace_sm_resp PDU is issued by the SMSC to acknowledge the receipt and validity
	/// of a preceding replace_sm request PDU.
	/// </summary>
	public class ReplaceSmResp : PduRespItem
	{
		/// <summary>
		/// Creates ReplaceSmResp PDU item.
		/// </summary>
		public ReplaceSmResp()
			: base(SmppCommandId.ReplaceSmResp)
		{
		}
	} // ReplaceSmResp
}
