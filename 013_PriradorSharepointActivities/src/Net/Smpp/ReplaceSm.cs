/*
 * Models an SMPP replace_sm request as a PduItem. It holds the message id, source address, timing
 * strings, delivery values and message body, each read from and written to the inherited
 * Parameters collection under its own SmppParameterId. ShortMessage differs from the rest because
 * assigning it also sets SmLength.
 */
using System.Text;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class ReplaceSm : PduItem
	{
		#region Constructors and Destructor

		public ReplaceSm() : base ( SmppCommandId.ReplaceSm )
		{
		}

		#endregion
	
		#region Properties
		public string	MessageId		
		{
			get { return Parameters.GetString(SmppParameterId.MessageId); }
			set { Parameters[SmppParameterId.MessageId] = value; }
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
		public byte		SmDefaultMsgId
		{
			get { return Parameters.GetByte(SmppParameterId.SmDefaultMsgId); }
			set { Parameters[SmppParameterId.SmDefaultMsgId] = value; }
		}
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
				// SmLength takes the array length only for a non-null array shorter than 254
				// bytes, and 0 otherwise. For example, a 100-byte body gives 100 and a 254-byte
				// body gives 0. The array is stored either way, after SmLength has been updated.
				if ( value != null && value.Length < 254 ) SmLength = (byte)value.Length;
				else SmLength = 0;
				Parameters[SmppParameterId.ShortMessage] = value; 
			}
		}
		#endregion
	}
}
