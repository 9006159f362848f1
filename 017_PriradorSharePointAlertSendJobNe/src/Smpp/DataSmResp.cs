namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// This is the generic response PDU corresponding to the data_sm PDU. 
	/// </summary>
	public class DataSmResp : PduRespItem
	{
		/// <summary>
		/// Creates DataSmResp PDU item.
		/// </summary>
		public DataSmResp()
			: base(SmppCommandId.DataSmResp)
		{
		}

		/// <summary>
		/// SMSC assigned Message Id.
		/// </summary>
		public string MessageId
		{
			get
			{
				// Reads the message id the SMSC assigned, as stored in the parameter collection.
				return this.Parameters.GetString(SmppParameterId.MessageId);
			}
			set
			{
				// Stores the id as given; its length and format are not checked here.
				this.Parameters[SmppParameterId.MessageId] = value;
			}
		}
	} // DataSmResp
} // Prirador.SharePoint.AlertSendJob.Net.Smpp
