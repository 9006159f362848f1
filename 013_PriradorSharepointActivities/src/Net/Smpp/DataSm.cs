/*
 * Models an SMPP data_sm request as a PduItem built with the DataSm command id. Each property is a
 * typed view onto the inherited Parameters collection. The getter reads the entry for its
 * SmppParameterId through GetString or GetByte, and the setter stores the value under the same id.
 * The class therefore keeps no fields of its own, and any code working on Parameters sees the same
 * data.
 */
using System.Text;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class DataSm : PduItem
	{
		#region Constructors and Destructor

		public DataSm( ) : base ( SmppCommandId.DataSm )
		{
		}

		#endregion

		#region Properties
		/// <summary>
		/// Because the value lives only in Parameters, writing this id through Parameters directly
		/// changes what the property returns.
		/// </summary>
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

		public byte		RegisteredDelivery
		{
			get { return Parameters.GetByte(SmppParameterId.RegisteredDelivery); }
			set { Parameters[SmppParameterId.RegisteredDelivery] = value; }
		}

		public byte		DataCoding
		{
			get { return Parameters.GetByte(SmppParameterId.DataCoding); }
			set { Parameters[SmppParameterId.DataCoding] = value; }
		}

		#endregion
	}
}
