namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// This PDU is used to query the status of a previously submitted short message.
	/// </summary>
	public class QuerySm : PduItem
	{
		/// <summary>
		/// Creates QuerySm PDU item.
		/// </summary>
		public QuerySm()
			: base(SmppCommandId.QuerySm)
		{}

		/// <summary>
		/// SMSC message ID of the message, whose state is to be queried.
		/// This must be the SMSC assigned Message ID allocated to the original short message 
		/// when submitted to the SMSC by the submit_sm, data_sm or submit_multi operation, and
		/// returned in the submit_sm_resp, data_sm_resp or submit_multi_resp for the original short message.
		/// </summary>
		public string MessageId
		{
			get
			{
				// Must be the id the SMSC returned for the original submission, or the query
				// cannot find it.
				return this.Parameters.GetString(SmppParameterId.MessageId);
			}
			set
			{
				this.Parameters[SmppParameterId.MessageId] = value;
			}
		}
		/// <summary>
		/// Type of Number of message originator. Must be the same as in the original submit_sm/data_sm
		/// </summary>
		public byte SourceAddrTon
		{
			get
			{
				// Must match the original submission, together with NPI and address.
				return this.Parameters.GetByte(SmppParameterId.SourceAddrTon);
			}
			set
			{
				this.Parameters[SmppParameterId.SourceAddrTon] = value;
			}
		}
		/// <summary>
		/// Numbering Plan Indicator for message originator. Must be same as in original submit_sm/data_sm
		/// </summary>
		public byte SourceAddrNpi
		{
			get
			{
				// The NPI byte is passed through unchanged.
				return this.Parameters.GetByte(SmppParameterId.SourceAddrNpi);
			}
			set
			{
				this.Parameters[SmppParameterId.SourceAddrNpi] = value;
			}
		}
		/// <summary>
		/// Address of the Message originator.
		/// This must be the same as the source_addr parameter in the original submit_sm/data_sm.
		/// </summary>
		public string SourceAddr
		{
			get
			{
				// The address string is passed through unchanged.
				return this.Parameters.GetString(SmppParameterId.SourceAddr);
			}
			set
			{
				this.Parameters[SmppParameterId.SourceAddr] = value;
			}
		}
	} // QuerySm
}
