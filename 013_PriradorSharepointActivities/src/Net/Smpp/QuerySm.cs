/*
 * Models an SMPP query_sm request as a PduItem that holds a message id and the source address
 * triple SourceAddrTon, SourceAddrNpi and SourceAddr. Each property is a typed accessor onto the
 * inherited Parameters collection under its own SmppParameterId, so the class stores nothing
 * itself.
 */
using System.Text;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class QuerySm : PduItem
	{
		#region Constructors and Destructor

		public QuerySm( ) : base ( SmppCommandId.QuerySm )
		{

		}
		#endregion

		#region Properties

		public string MessageId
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
		#endregion	

	}
}
