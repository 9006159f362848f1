/*
 * Carries a request to cancel pending messages. Its fields are typed views over entries in the
 * inherited parameter collection, and nothing is stored in the object itself. The constructor
 * seeds every mandatory field with its metadata default, so unset fields still have a value when
 * the PDU is sized and written. PduItem.CreateResponseCommand answers this request with a
 * CancelSmResp that carries the same sequence number.
 */
using System;
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    /// <summary>
    /// This command is used by the ESME to cancel one or more previously 
    /// submitted short messages that are still pending delivery. 
    /// The command may specify a particular short message to cancel, 
    /// or all short messages for a particular source, destination and 
    /// service type.
    /// 
    /// Response: generic_nack, cancel_sm_resp
    /// </summary>
    public class CancelSm : PduItem
    {
        public CancelSm() : base (SmppCommandId.CancelSm) { }

        public String ServiceType
        {
            get
            {
                return Parameters.GetString(SmppParameterId.ServiceType);
            }
            set
            {
                Parameters[SmppParameterId.ServiceType] = value;
            }
        }

        /// <summary>
        /// String field written as ASCII plus a terminating zero byte, so an empty value still
        /// takes one byte on the wire.
        /// </summary>
        public String MessageId
        {
            get
            {
                return Parameters.GetString(SmppParameterId.MessageId);
            }
            set
            {
                Parameters[SmppParameterId.MessageId] = value;
            }
        }

        /// <summary>
        /// The source and destination addresses each come as a Ton byte, an Npi byte and a string.
        /// Each part has its own entry, so setting one part leaves the others unchanged.
        /// </summary>
        public byte SourceAddrTon
        {
            get
            {
                return Parameters.GetByte(SmppParameterId.SourceAddrTon);
            }
            set
            {
                Parameters[SmppParameterId.SourceAddrTon] = value;
            }
        }

        public byte SourceAddrNpi
        {
            get
            {
                return Parameters.GetByte(SmppParameterId.SourceAddrNpi);
            }
            set
            {
                Parameters[SmppParameterId.SourceAddrNpi] = value;
            }
        }

        public String SourceAddr
        {
            get
            {
                return Parameters.GetString(SmppParameterId.SourceAddr);
            }
            set
            {
                Parameters[SmppParameterId.SourceAddr] = value;
            }
        }

        /// <summary>
        /// Byte fields take exactly one byte in the body, in the order the command's metadata lists
        /// them, not in the order they are set.
        /// </summary>
        public byte DestAddrTon
        {
            get
            {
                return Parameters.GetByte(SmppParameterId.DestAddrTon);
            }
            set
            {
                Parameters[SmppParameterId.DestAddrTon] = value;
            }
        }

        public byte DestAddrNpi
        {
            get
            {
                return Parameters.GetByte(SmppParameterId.DestAddrNpi);
            }
            set
            {
                Parameters[SmppParameterId.DestAddrNpi] = value;
            }
        }

        public String DestinationAddr
        {
            get
            {
                return Parameters.GetString(SmppParameterId.DestinationAddr);
            }
            set
            {
                Parameters[SmppParameterId.DestinationAddr] = value;
            }
        }
    }
}
