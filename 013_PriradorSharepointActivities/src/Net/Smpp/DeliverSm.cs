/*
 * Models an SMPP deliver_sm request as a PduItem built with the DeliverSm command id. Every
 * property reads its value from the inherited Parameters collection by SmppParameterId and writes
 * it back under the same id. The class has no fields, so the collection holds the only copy of the
 * data. ShortMessage is the one property with logic: setting it also rewrites SmLength, so the two
 * stay paired as long as the message is assigned through this property and not through Parameters.
 */
using System.Text;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class DeliverSm : PduItem
	{
		#region Constructors and Destructor

		public DeliverSm( ) : base ( SmppCommandId.DeliverSm )
		{
		}
		#endregion

		#region Properties
		public string	ServiceType		
		{
			get { return Parameters.GetString(SmppParameterId.ServiceType); }
			set { Parameters[SmppParameterId.ServiceType] = value; }
		}
		public byte		SourceAddrTon	
		{
			get { return Parameters.GetByte(SmppParameterId.SourceAddrTon); }
			set { Parameters[SmppParameterId.SourceAddrTon] = value; }
		}
		public byte		SourceAddrNpi	
		{ 
			get { return Parameters.GetByte(SmppParameterId.SourceAddrNpi); }
			set { Parameters[SmppParameterId.SourceAddrNpi] = value; }
		}
		public string	SourceAddr		
		{
			get { return Parameters.GetString(SmppParameterId.SourceAddr); }
			set { Parameters[SmppParameterId.SourceAddr] = value; }
		}
		public byte		DestAddrTon		
		{
			get { return Parameters.GetByte(SmppParameterId.DestAddrTon); }
			set { Parameters[SmppParameterId.DestAddrTon] = value; }
		}
		public byte		DestAddrNpi		
		{
			get { return Parameters.GetByte(SmppParameterId.DestAddrNpi); }
			set { Parameters[SmppParameterId.DestAddrNpi] = value; }
		}
		public string	DestinationAddr	
		{
			get { return Parameters.GetString(SmppParameterId.DestinationAddr); }
			set { Parameters[SmppParameterId.DestinationAddr] = value; }
		}
		public byte		EsmClass	
		{
			get { return Parameters.GetByte(SmppParameterId.EsmClass); }
			set { Parameters[SmppParameterId.EsmClass] = value; }
		}
		public byte		ProtocolId	
		{
			get { return Parameters.GetByte(SmppParameterId.ProtocolId); }
			set { Parameters[SmppParameterId.ProtocolId] = value; }
		}
		public byte		PriorityFlag	
		{
			get { return Parameters.GetByte(SmppParameterId.PriorityFlag); }
			set { Parameters[SmppParameterId.PriorityFlag] = value; }
		}
		public string	ScheduleDeliveryTime	
		{
			get { return Parameters.GetString(SmppParameterId.ScheduleDeliveryTime); }
			set { Parameters[SmppParameterId.ScheduleDeliveryTime] = value; }
		}
		public string	ValidityPeriod	
		{
			get { return Parameters.GetString(SmppParameterId.ValidityPeriod); }
			set { Parameters[SmppParameterId.ValidityPeriod] = value; }
		}

		public byte		RegisteredDelivery
		{
			get { return Parameters.GetByte(SmppParameterId.RegisteredDelivery); }
			set { Parameters[SmppParameterId.RegisteredDelivery] = value; }
		}

		public byte		ReplaceIfPresentFlag
		{
			get { return Parameters.GetByte(SmppParameterId.ReplaceIfPresentFlag); }
			set { Parameters[SmppParameterId.ReplaceIfPresentFlag] = value; }
		}

		public byte		DataCoding
		{
			get { return Parameters.GetByte(SmppParameterId.DataCoding); }
			set { Parameters[SmppParameterId.DataCoding] = value; }
		}

		public byte		SmDefaultMsgId
		{
			get { return Parameters.GetByte(SmppParameterId.SmDefaultMsgId); }
			set { Parameters[SmppParameterId.SmDefaultMsgId] = value; }
		}

		/// <summary>
		/// The ShortMessage setter also writes SmLength, so assigning SmLength directly afterwards
		/// can leave it different from the length of the stored message.
		/// </summary>
		public byte		SmLength
		{
			get { return Parameters.GetByte(SmppParameterId.SmLength); }
			set { Parameters[SmppParameterId.SmLength] = value; }
		}
		
		public byte[] ShortMessage
		{
			get { return Parameters.GetBytes(SmppParameterId.ShortMessage); }
			set  
			{
				// The length fits only for arrays shorter than 254 bytes; for longer arrays or
				// null, SmLength is set to 0. For example, a 160-byte array gives SmLength 160,
				// while a 300-byte array or null gives 0. The array itself is stored in every
				// case, even when SmLength is 0.
				if ( value != null && value.Length < 254 )
					SmLength = (byte)value.Length;
				else
					SmLength = 0;
				Parameters[SmppParameterId.ShortMessage] = value; 
			}
		}
		#endregion


	}
}
