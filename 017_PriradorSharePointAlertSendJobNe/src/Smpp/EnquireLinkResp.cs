namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// The enquire_link_resp PDU is a generic acknowledgment PDU used to acknowledge prior receipt of an enquire_link PDU.
	/// </summary>
	public class EnquireLinkResp : PduRespItem
	{
		/// <summary>
		/// Creates EnquireLinkResp PDU item.
		/// </summary>
		public EnquireLinkResp()
			: base(SmppCommandId.EnquireLinkResp)
		{}
	}
}
