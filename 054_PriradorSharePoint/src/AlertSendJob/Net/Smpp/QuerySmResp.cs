/*
 * Response PDU to a message query, exposing the message id, final date, message state and error
 * code as typed views over entries in the inherited parameter collection. Parser fills these from
 * received bytes, and CreateResponseCommand builds an empty one whose sequence number matches the
 * query.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
  public class QuerySmResp : PduRespItem
  {
    public QuerySmResp() : base(SmppCommandId.QuerySmResp)
    {
    }
    public string MessageId
    {
      get
      {
        return (this.Parameters.GetString(SmppParameterId.MessageId));
      }
      set
      {
        this.Parameters[SmppParameterId.MessageId] = value;
      }
    }
    public string FinalDate
    {
      get
      {
        return (this.Parameters.GetString(SmppParameterId.FinalDate));
      }
      set
      {
        this.Parameters[SmppParameterId.FinalDate] = value;
      }
    }
    public byte MessageState
    {
      get
      {
        return (this.Parameters.GetByte(SmppParameterId.MessageState));
      }
      set
      {
        this.Parameters[SmppParameterId.MessageState] = value;
      }
    }
    public byte ErrorCode
    {
      get
      {
        return (this.Parameters.GetByte(SmppParameterId.ErrorCode));
      }
      set
      {
        this.Parameters[SmppParameterId.ErrorCode] = value;
      }
    }
  }
}
