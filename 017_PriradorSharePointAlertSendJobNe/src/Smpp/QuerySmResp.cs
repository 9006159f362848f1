namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// PDU is used to return the status of a previously submitted short message. 
	/// </summary>
	public class QuerySmResp : PduRespItem
	{
		/// <summary>
		/// Creates QuerySmResp PDU item.
		/// </summary>
		public QuerySmResp()
			: base(SmppCommandId.QuerySmResp)
		{
		}

		/// <summary>
		/// SMSC Message ID of the message whose state is being reported
		/// </summary>
		public string MessageId
		{
			get
			{
				return this.Parameters.GetString(SmppParameterId.MessageId);
			}
			set
			{
				this.Parameters[SmppParameterId.MessageId] = value;
			}
		}
		/// <summary>
		/// Date and Time this short Message reached a final state
		/// </summary>
		public string FinalDate
		{
			get
			{
				// The date is a raw string; no date parsing happens here.
				return this.Parameters.GetString(SmppParameterId.FinalDate);
			}
			set
			{
				this.Parameters[SmppParameterId.FinalDate] = value;
			}
		}
		/// <summary>
		/// Specifies the status of the short message.
		/// </summary>
		public byte MessageState
		{
			get
			{
				// A raw state byte; its meaning is not interpreted here.
				return this.Parameters.GetByte(SmppParameterId.MessageState);
			}
			set
			{
				this.Parameters[SmppParameterId.MessageState] = value;
			}
		}
		/// <summary>
		/// Where appropriate this holds a Network or Protocol Specific Error Code for the submitted Short Message.
		/// </summary>
		public byte ErrorCode
		{
			get
			{
				// A raw byte; not interpreted here.
				return this.Parameters.GetByte(SmppParameterId.ErrorCode);
			}
			set
			{
				this.Parameters[SmppParameterId.ErrorCode] = value;
			}
		}
	} // QuerySmResp
}
