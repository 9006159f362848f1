namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// Request to replace a short message submitted earlier, found by message id and source
	/// address.
	/// </summary>
	public class ReplaceSm : PduItem
	{
		/// <summary>
		/// Creates ReplaceSm PDU item.
		/// </summary>
		public ReplaceSm()
			: base(SmppCommandId.ReplaceSm)
		{
		}

		/// <summary>
		/// SMSC message ID of the message to be replaced.
		/// </summary>
		public string MessageId
		{
			get
			{
				// The SMSC id of the message to replace.
				return this.Parameters.GetString(SmppParameterId.MessageId);
			}
			set
			{
				this.Parameters[SmppParameterId.MessageId] = value;
			}
		}
		/// <summary>
		/// Type of Number of message originator.
		/// </summary>
		public byte SourceAddrTon
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.SourceAddrTon);
			}
			set
			{
				this.Parameters[SmppParameterId.SourceAddrTon] = value;
			}
		}
		/// <summary>
		/// Numbering Plan Indicator for message originator.
		/// </summary>
		public byte SourceAddrNpi
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.SourceAddrNpi);
			}
			set
			{
				this.Parameters[SmppParameterId.SourceAddrNpi] = value;
			}
		}
		/// <summary>
		/// Address of the Message originator.
		/// </summary>
		public string SourceAddr
		{
			get
			{
				return this.Parameters.GetString(SmppParameterId.SourceAddr);
			}
			set
			{
				this.Parameters[SmppParameterId.SourceAddr] = value;
			}
		}
		/// <summary>
		/// New scheduled SMSC delivery time for the message.
		/// </summary>
		public string ScheduleDeliveryTime
		{
			get
			{
				// Raw time string; the format is not checked here.
				return this.Parameters.GetString(SmppParameterId.ScheduleDeliveryTime);
			}
			set
			{
				this.Parameters[SmppParameterId.ScheduleDeliveryTime] = value;
			}
		}
		/// <summary>
		/// New expiry time of the message.
		/// </summary>
		public string ValidityPeriod
		{
			get
			{
				// Raw period string; the format is not checked here.
				return this.Parameters.GetString(SmppParameterId.ValidityPeriod);
			}
			set
			{
				this.Parameters[SmppParameterId.ValidityPeriod] = value;
			}
		}
		/// <summary>
		/// New registration for SMSC delivery receipt.
		/// </summary>
		public byte RegisteredDelivery
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.RegisteredDelivery);
			}
			set
			{
				this.Parameters[SmppParameterId.RegisteredDelivery] = value;
			}
		}
		/// <summary>
		/// Indicates the short message to replace from a list of pre-defined ('canned') short messages stored on the SMSC.
		/// </summary>
		public byte SmDefaultMsgId
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.SmDefaultMsgId);
			}
			set
			{
				this.Parameters[SmppParameterId.SmDefaultMsgId] = value;
			}
		}
		/// <summary>
		/// Length in octets of the short message user data.
		/// If not using short_message, set to zero.
		/// </summary>
		public byte SmLength
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.SmLength);
			}
			set
			{
				this.Parameters[SmppParameterId.SmLength] = value;
			}
		}
		/// <summary>
		/// The Replacement message data.
		/// </summary>
		public byte[] ShortMessage
		{
			get
			{
				return this.Parameters.GetBytes(SmppParameterId.ShortMessage);
			}
			set
			{
				// Same rule as DeliverSm: only 0 to 253 bytes set SmLength, and null or 254 bytes
				// and longer give 0.
				if(value != null && value.Length < 254)
					this.SmLength = (byte)value.Length;
				else
					this.SmLength = 0;

				// The data is stored even when SmLength was forced to 0.
				this.Parameters[SmppParameterId.ShortMessage] = value;
			}
		}
	} // ReplaceSm
}
