namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// This is the PDU sent by an ESME to acknowledge receipt of a deliver_sm request PDU.
	/// </summary>
	public class DeliverSmResp : PduRespItem
	{
		/// <summary>
		/// Creates DeliverSmResp PDU item.
		/// </summary>
		public DeliverSmResp()
			: base(SmppCommandId.DeliverSmResp)
		{
		}

		/// <summary>
		/// This field is unused and is set to NULL.
		/// </summary>
		public string MessageId
		{
			get
			{
				// Reads whatever was stored; the summary says this field is unused in the
				// response.
				return this.Parameters.GetString(SmppParameterId.MessageId);
			}
			set
			{
				// Stores the value as given; nothing here forces it to be empty.
				this.Parameters[SmppParameterId.MessageId] = value;
			}
		}
	} // DeliverSmResp
} // Prirador.SharePoint.AlertSendJob.Net.Smpp
