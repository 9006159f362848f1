/*
 * Request PDU that replaces a previously submitted message, exposing its mandatory fields as typed
 * properties over the inherited parameter collection. Only ShortMessage has extra logic. It keeps
 * SmLength in step because the message bytes are written without their own length prefix, and
 * Parser reads SmLength to know how many bytes to take.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
  public class ReplaceSm : PduItem
  {
    public ReplaceSm() : base(SmppCommandId.ReplaceSm)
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
    public string ScheduleDeliveryTime
    {
      get
      {
        return (this.Parameters.GetString(SmppParameterId.ScheduleDeliveryTime));
      }
      set
      {
        this.Parameters[SmppParameterId.ScheduleDeliveryTime] = value;
      }
    }
    public string ValidityPeriod
    {
      get
      {
        return (this.Parameters.GetString(SmppParameterId.ValidityPeriod));
      }
      set
      {
        this.Parameters[SmppParameterId.ValidityPeriod] = value;
      }
    }
    public byte RegisteredDelivery
    {
      get
      {
        return (this.Parameters.GetByte(SmppParameterId.RegisteredDelivery));
      }
      set
      {
        this.Parameters[SmppParameterId.RegisteredDelivery] = value;
      }
    }
    public byte SmDefaultMsgId
    {
      get
      {
        return (this.Parameters.GetByte(SmppParameterId.SmDefaultMsgId));
      }
      set
      {
        this.Parameters[SmppParameterId.SmDefaultMsgId] = value;
      }
    }
    public byte SmLength
    {
      get
      {
        return (this.Parameters.GetByte(SmppParameterId.SmLength));
      }
      set
      {
        this.Parameters[SmppParameterId.SmLength] = value;
      }
    }
    public byte[] ShortMessage
    {
      get
      {
        return (this.Parameters.GetBytes(SmppParameterId.ShortMessage));
      }
      // Arrays shorter than 254 bytes set SmLength to their length; longer arrays and null set it
      // to 0. Example: a 20-byte message stores SmLength 20, while a 300-byte one stores 0 and the
      // full array is still kept. This setter overwrites any SmLength assigned directly before it.
      set
      {
        if (value != null)
        {
          if (value.Length < 254)
          {
            this.SmLength = (byte)value.Length;
          }
          else
          {
            this.SmLength = 0;
          }
        }
        else
        {
          this.SmLength = 0;
        }
        this.Parameters[SmppParameterId.ShortMessage] = value;
      }
    }
  }
}
