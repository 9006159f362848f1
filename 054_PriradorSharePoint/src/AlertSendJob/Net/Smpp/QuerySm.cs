/*
 * Request PDU for querying the state of one submitted message. Each property reads or writes a
 * single entry in the shared parameter collection, so values set here are exactly what WriteBuffer
 * serialises and what Parser fills in. Getters go through the collection's typed GetString and
 * GetByte helpers.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
  public class QuerySm : PduItem
  {
    public QuerySm() : base(SmppCommandId.QuerySm)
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
    public byte SourceAddrTon
    {
      get
      {
        return (this.Parameters.GetByte(SmppParameterId.SourceAddrTon));
      }
      set
      {
        this.Parameters[SmppParameterId.SourceAddrTon] = value;
      }
    }
    public byte SourceAddrNpi
    {
      get
      {
        return (this.Parameters.GetByte(SmppParameterId.SourceAddrNpi));
      }
      set
      {
        this.Parameters[SmppParameterId.SourceAddrNpi] = value;
      }
    }
    public string SourceAddr
    {
      get
      {
        return (this.Parameters.GetString(SmppParameterId.SourceAddr));
      }
      set
      {
        this.Parameters[SmppParameterId.SourceAddr] = value;
      }
    }
  }
}
