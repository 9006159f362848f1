namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	///  This operation is used to transfer data between the SMSC and the ESME .
	///  It may be used by both the ESME and SMSC.
	///  It can function as an alternative to the submit_sm and deliver_sm or broadcast_sm primitives .
	///  It is generally used when unique data parameters are required for supporting a service.
	///  For example, the service may be a unique message delivery service that uses new TLV parameters
	///  (defined by the service provider) to support the service.
	///  The data_sm may be used in place of the equivalent deliver_sm or broadcast_sm primitives to
	///  carry these new TLV parameters.
	/// </summary>
	public class DataSm : PduItem
	{
		/// <summary>
		/// Creates DataSm PDU item.
		/// </summary>
		public DataSm()
			: base(SmppCommandId.DataSm)
		{
		}

		/// <summary>
		/// The service_type parameter can be used to indicate the SMS Application service associated with the message .
		/// Specifying the service_type allows the ESME to	 avail of enhanced messaging services such as “replace by service_type”
		/// or to control the teleservice used on the air interface. Set to NULL for default MC settings
		/// </summary>
		public string ServiceType
		{
			// Reads the service_type value from the parameter collection; GetString decides what
			// comes back when it was never set.
			get
			{
				return this.Parameters.GetString(SmppParameterId.ServiceType);
			}
			set
			{
				// Stores the value under the service_type id, replacing any earlier value for that
				// id.
				this.Parameters[SmppParameterId.ServiceType] = value;
			}
		}
		/// <summary>
		/// Type of Number for the source address, kept as one raw byte in the parameter collection.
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
		/// Numbering Plan Indicator for the source address, kept as one raw byte.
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
		/// Address of the originator, stored as a string under source_addr.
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
		/// Type of Number for the destination address, kept as one raw byte.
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
		/// Numbering Plan Indicator for the destination address, kept as one raw byte.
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
		/// Destination address, stored as a string under destination_addr.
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
		/// Indicates Message Mode & Message Type. Refer to individual SMS Application specifications for enhanced ESM Class operation.
		/// </summary>
		public byte EsmClass
		{
			get
			{
				// The byte is passed through unchanged; mode and type bits are not split or
				// checked here.
				return this.Parameters.GetByte(SmppParameterId.EsmClass);
			}
			set
			{
				this.Parameters[SmppParameterId.EsmClass] = value;
			}
		}
		/// <summary>
		/// Indicator to signify if an SMSC delivery receipt or an SME acknowledgement is required.
		/// This parameter also allows the SME to request notification of intermediate notification
		/// of the message.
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
		/// Defines the encoding scheme of the short message user data.
		/// </summary>
		public byte DataCoding
		{
			get
			{
				// No check that the byte names a known coding scheme; callers must set a value the
				// peer accepts.
				return this.Parameters.GetByte(SmppParameterId.DataCoding);
			}
			set
			{
				this.Parameters[SmppParameterId.DataCoding] = value;
			}
		}
	} // DataSm
} // Prirador.SharePoint.AlertSendJob.Net.Smpp
