/*
 * Models the SMPP deliver_sm response as a PduRespItem. Its MessageId property reads and writes
 * the MessageId string entry of the inherited Parameters collection.
 */
using System.Text;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class DeliverSmResp : PduRespItem
	{
		#region Constructors and Destructor

		public DeliverSmResp() : base ( SmppCommandId.DeliverSmResp )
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
