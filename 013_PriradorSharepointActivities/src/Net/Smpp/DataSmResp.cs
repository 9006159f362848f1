/*
 * Models the SMPP data_sm response as a PduRespItem. Its only property, MessageId, reads and
 * writes the MessageId entry of the inherited Parameters collection as a string.
 */
using System.Text;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class DataSmResp : PduRespItem
	{
		#region Constructors and Destructor

		public DataSmResp() : base ( SmppCommandId.DataSmResp )
		{
		}

		#endregion

		#region Properties

		public string MessageId
		{
			get { return Parameters.GetString(SmppParameterId.MessageId); }
			set { Parameters[SmppParameterId.MessageId] = value; }
		}

		#endregion


       
	}
}
