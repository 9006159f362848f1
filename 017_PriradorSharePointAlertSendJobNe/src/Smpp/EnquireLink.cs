namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// This operation may be issued by either the ESME or SMSC and is used to provide a confidence-check of the communication path between an ESME and an SMSC. On receipt of this request the receiving party should respond with an enquire_link_resp, thus verifying that the application level connection between the SMSC and the ESME is functioning. The ESME may also respond by sending any valid SMPP primitive.
	/// </summary>
	public class EnquireLink : PduItem
	{
		/// <summary>
		/// Creates EnquireLink PDU item
		/// </summary>
		public EnquireLink():base(SmppCommandId.EnquireLink)
		{}
	}
}
