namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// This operation is used by the SMSC to deliver a short message to the ESME.
	/// </summary>
	public class DeliverSm : PduItem
	{
		/// <summary>
		/// Creates DeliverSm PDU item.
		/// </summary>
		public DeliverSm()
			: base(SmppCommandId.DeliverSm)
		{
		}

		/// <summary>
		/// The service_type parameter can be used to indicate the SMS Application service associated with the message.
		/// The following generic service_types are defined:
		/// <b>Table</b> Service Types Encoding
		/// Description 		SMPP Encoding
		/// Default 			" " (NULL)
		/// Cellular Messaging 	“CMT”
		/// Cellular Paging 	“CPT”
		/// Voice Mail Waiting 	“VMN”
		/// Service Retrieval 	“VMR”
		/// Service Indication 	“WAP”
		/// </summary>
		public string ServiceType
		{
			get
			{
				// Read through the shared parameter collection, like every property of this PDU.
				return this.Parameters.GetString(SmppParameterId.ServiceType);
			}
			set
			{
				this.Parameters[SmppParameterId.ServiceType] = value;
			}
		}
		/// <summary>
		/// Type of Number for source address. If not known, leave blank (NULL).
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
		/// Numbering Plan Indicator for source address. If not known, leave blank (NULL).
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
		/// Address of SME which originated this message.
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
		/// Type of Number for destination.
		/// </summary>
		public byte DestAddrTon
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.DestAddrTon);
			}
			set
			{
				this.Parameters[SmppParameterId.DestAddrTon] = value;
			}
		}
		/// <summary>
		/// Numbering Plan Indicator for destination
		/// </summary>
		public byte DestAddrNpi
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.DestAddrNpi);
			}
			set
			{
				this.Parameters[SmppParameterId.DestAddrNpi] = value;
			}
		}
		/// <summary>
		/// Destination address of this short message. For mobile terminated messages, 
		/// this is the directory number of the recipient MS.
		/// </summary>
		public string DestinationAddr
		{
			get
			{
				return this.Parameters.GetString(SmppParameterId.DestinationAddr);
			}
			set
			{
				this.Parameters[SmppParameterId.DestinationAddr] = value;
			}
		}
		/// <summary>
		/// Indicates Message Mode & Message Type.
		/// </summary>
		public byte EsmClass
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.EsmClass);
			}
			set
			{
				this.Parameters[SmppParameterId.EsmClass] = value;
			}
		}
		/// <summary>
		/// Protocol Identifier. Network specific field.
		/// </summary>
		public byte ProtocolId
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.ProtocolId);
			}
			set
			{
				this.Parameters[SmppParameterId.ProtocolId] = value;
			}
		}
		/// <summary>
		/// Designates the priority level of the message.
		/// </summary>
		public byte PriorityFlag
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.PriorityFlag);
			}
			set
			{
				this.Parameters[SmppParameterId.PriorityFlag] = value;
			}
		}
		/// <summary>
		/// For deliver_sm, this parameter is reserved for future use, and should be set to NULL.
		/// </summary>
		public string ScheduleDeliveryTime
		{
			get
			{
				return this.Parameters.GetString(SmppParameterId.ScheduleDeliveryTime);
			}
			set
			{
				this.Parameters[SmppParameterId.ScheduleDeliveryTime] = value;
			}
		}
		/// <summary>
		/// For deliver_sm, this parameter is reserved for future use, and should be set to NULL.
		/// </summary>
		public string ValidityPeriod
		{
			get
			{
				return this.Parameters.GetString(SmppParameterId.ValidityPeriod);
			}
			set
			{
				this.Parameters[SmppParameterId.ValidityPeriod] = value;
			}
		}
		/// <summary>
		/// Indicator to signify if an SMSC delivery receipt or an SME acknowledgement is required.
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
		/// For deliver_sm, this parameter is reserved for future use, and should be set to zero (0).
		/// </summary>
		public byte ReplaceIfPresentFlag
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.ReplaceIfPresentFlag);
			}
			set
			{
				this.Parameters[SmppParameterId.ReplaceIfPresentFlag] = value;
			}
		}
		/// <summary>
		/// Defines the encoding scheme of the short message user data.
		/// </summary>
		public byte DataCoding
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.DataCoding);
			}
			set
			{
				this.Parameters[SmppParameterId.DataCoding] = value;
			}
		}
		/// <summary>
		/// Indicates the short message to send from a list of pre-defined ('canned') short messages stored on the SMSC.
		/// If not using a pre-defined message, set to zero (0).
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
		/// Length in octets of the short_message user data.
		/// </summary>
		public byte SmLength
		{
			get
			{
				// The length is stored separately from the data, so it can drift if the parameter
				// is written directly.
				return this.Parameters.GetByte(SmppParameterId.SmLength);
			}
			set
			{
				this.Parameters[SmppParameterId.SmLength] = value;
			}
		}
		/// <summary>
		/// Setting this also sets SmLength, so assign the data here rather than writing the
		/// parameter directly.
		/// </summary>
		public byte[] ShortMessage
		{
			get
			{
				return this.Parameters.GetBytes(SmppParameterId.ShortMessage);
			}
			set
			{
				// Only lengths 0 to 253 are recorded; null or 254 bytes and longer leave SmLength
				// at 0. For example, 10 bytes give SmLength 10, and 300 bytes give 0.
				if (value != null && value.Length < 254)
					this.SmLength = (byte)value.Length;
				else
					this.SmLength = 0;

				// The data is stored even when SmLength was forced to 0.
				this.Parameters[SmppParameterId.ShortMessage] = value;
			}
		}
	} // DeliverSm
} // Prirador.SharePoint.AlertSendJob.Net.Smpp
