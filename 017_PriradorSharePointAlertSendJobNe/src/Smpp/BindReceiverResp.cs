/*
 * Reply to a BindReceiver request; PduItem.CreateResponseCommand builds it with that request's
 * sequence number. Besides the header and the DeliverRoute accessor from PduRespItem, its only
 * field is SystemId, kept as an entry in the inherited parameter collection.
 */
using System;
using System.Text;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    /// <summary>
    /// This PDU is sent by an SMSC to authenticate a Bind_Receiver 
    /// request. The receiving ESME must check for a non-zero value 
    /// in the PDU command_status field of the PDU header. 
    /// If the value is non-zero the connection must be treated as invalid 
    /// and should be closed.
    /// 
    /// Response: generic_nack.
    /// </summary>
    public class BindReceiverResp : PduRespItem
    {
        public BindReceiverResp() : base (SmppCommandId.BindReceiverResp) { }

        public String SystemId
        {
            get
            {
                return Parameters.GetString(SmppParameterId.SystemId);
            }
            set
            {
                Parameters[SmppParameterId.SystemId] = value;
            }
        }
    }
}
