/*
 * Models the SMPP query_sm response as a PduRespItem. It exposes MessageId and FinalDate as
 * strings and MessageState and ErrorCode as bytes. All four read and write the inherited
 * Parameters collection by SmppParameterId, so they show whatever that collection holds.
 */
using System.Text;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class QuerySmResp : PduRespItem
	{

		#region Constructors and Destructor

		public QuerySmResp() : base ( SmppCommandId.QuerySmResp )
		{
		}

		#endregion

		#region Properties

		public string MessageId
		{
			get { return Parameters.GetString(SmppParameterId.MessageId); }
			set { Parameters[SmppParameterId.MessageId] = value; }
		}

		public string FinalDate
		{
			get { return Parameters.GetString(SmppParameterId.FinalDate); }
			set { Parameters[SmppParameterId.FinalDate] = value; }
		}

		public byte		MessageState
		{
			get { return Parameters.GetByte(SmppParameterId.MessageState); }
			set { Parameters[SmppParameterId.MessageState] = value; }
		}

		public byte		ErrorCode
		{
			get { return Parameters.GetByte(SmppParameterId.ErrorCode); }
			set { Parameters[SmppParameterId.ErrorCode] = value; }
		}
		#endregion
	}
}
