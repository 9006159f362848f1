using System;
using System.Text;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    /// <summary>
    /// Message delivered from the message centre to this side, with the full set of addressing,
    /// scheduling and coding fields plus the body.
    /// </summary>
    public class DeliverSm : PduItem
    {
        public DeliverSm() : base(SmppCommandId.DeliverSm) { }

        #region Structure
        /// <summary>
        /// The service type parameter can be used to indicate the SMS
        /// Application service associated with the message.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string ServiceType
        {
            get { return Parameters.GetString(SmppParameterId.ServiceType); }
            set { Parameters[SmppParameterId.ServiceType] = value; }
        }
        /// <summary>
        /// Type of Number (TON) of source address.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte SourceAddrTon
        {
            get { return Parameters.GetByte(SmppParameterId.SourceAddrTon); }
            set { Parameters[SmppParameterId.SourceAddrTon] = value; }
        }
        /// <summary>
        /// Numbering Plan Indicator (NPI) of source address.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte SourceAddrNpi
        {
            get { return Parameters.GetByte(SmppParameterId.SourceAddrNpi); }
            set { Parameters[SmppParameterId.SourceAddrNpi] = value; }
        }
        /// <summary>
        /// Address of message originator.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string SourceAddr
        {
            get { return Parameters.GetString(SmppParameterId.SourceAddr); }
            set { Parameters[SmppParameterId.SourceAddr] = value; }
        }

        /// <summary>
        /// Type of Number (TON) of destination address.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte DestAddrTon
        {
            get { return Parameters.GetByte(SmppParameterId.DestAddrTon); }
            set { Parameters[SmppParameterId.DestAddrTon] = value; }
        }
        /// <summary>
        /// Numbering Plan Indicator (NPI) of destination address.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte DestAddrNpi
        {
            get { return Parameters.GetByte(SmppParameterId.DestAddrNpi); }
            set { Parameters[SmppParameterId.DestAddrNpi] = value; }
        }
        /// <summary>
        /// Destination address of this short message.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string DestinationAddr
        {
            get { return Parameters.GetString(SmppParameterId.DestinationAddr); }
            set { Parameters[SmppParameterId.DestinationAddr] = value; }
        }
        /// <summary>
        /// Indicates mode and type of messaging mode.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte EsmClass
        {
            get { return Parameters.GetByte(SmppParameterId.EsmClass); }
            set { Parameters[SmppParameterId.EsmClass] = value; }
        }
        /// <summary>
        /// Protocol Identifier. Network specific field.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte ProtocolId
        {
            get { return Parameters.GetByte(SmppParameterId.ProtocolId); }
            set { Parameters[SmppParameterId.ProtocolId] = value; }
        }

        /// <summary>
        /// Designates the priority level of the message. 
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte PriorityFlag
        {
            get { return Parameters.GetByte(SmppParameterId.PriorityFlag); }
            set { Parameters[SmppParameterId.PriorityFlag] = value; }
        }

        /// <summary>
        /// The scheduled delivery time of the message.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string ScheduleDeliveryTime
        {
            // Held as a protocol time string and passed through as given, with no parsing or check
            // in this class.
            get { return Parameters.GetString(SmppParameterId.ScheduleDeliveryTime); }
            set { Parameters[SmppParameterId.ScheduleDeliveryTime] = value; }
        }
        /// <summary>
        /// The validity_period parameter indicates the SMSC expiration time,
        /// after which the message should be discarded if not delivered to the
        /// destination.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string ValidityPeriod
        {
            get { return Parameters.GetString(SmppParameterId.ValidityPeriod); }
            set { Parameters[SmppParameterId.ValidityPeriod] = value; }
        }

        /// <summary>
        /// The registered_delivery parameter is used to request an SMSC
        /// delivery receipt and/or SME originated acknowledgements.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte RegisteredDelivery
        {
            get { return Parameters.GetByte(SmppParameterId.RegisteredDelivery); }
            set { Parameters[SmppParameterId.RegisteredDelivery] = value; }
        }
        /// <summary>
        /// The replace_if_present_flag parameter is only relevant to
        /// messages submitted with the submit_sm with a esm_class set to
        /// ‘00000011’.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte ReplaceIfPresentFlag
        {
            get { return Parameters.GetByte(SmppParameterId.ReplaceIfPresentFlag); }
            set { Parameters[SmppParameterId.ReplaceIfPresentFlag] = value; }
        }
        /// <summary>
        /// Defines the encoding scheme of the short message user data.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte DataCoding
        {
            get { return Parameters.GetByte(SmppParameterId.DataCoding); }
            set { Parameters[SmppParameterId.DataCoding] = value; }
        }
        /// <summary>
        /// Indicates the SMSC “canned” (standard) short message, if required.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte SmDefaultMsgId
        {
            get { return Parameters.GetByte(SmppParameterId.SmDefaultMsgId); }
            set { Parameters[SmppParameterId.SmDefaultMsgId] = value; }
        }

        /// <summary>
        /// Kept in step by the ShortMessage setter; setting it directly can leave it disagreeing
        /// with the body stored afterwards.
        /// </summary>
        public byte SmLength
        {
            get { return Parameters.GetByte(SmppParameterId.SmLength); }
            set { Parameters[SmppParameterId.SmLength] = value; }
        }
        /// <summary>
        /// Up to 254 octets of short message user data.
        /// The exact physical limit for short_message size may vary according to
        /// the underlying network.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte[] ShortMessage
        {
            get { return Parameters.GetBytes(SmppParameterId.ShortMessage); }
            set
            {
                // Only a body shorter than 254 bytes gets its real length recorded. Null, 254
                // bytes or longer records 0, so 253 bytes gives 253 and 300 bytes gives 0. The
                // (byte) cast cannot overflow within this branch.
                if (value != null && value.Length < 254)
                    SmLength = (byte)value.Length;
                else
                    SmLength = 0;

                // The body is stored as given even when its length was recorded as 0.
                Parameters[SmppParameterId.ShortMessage] = value;
            }
        }
        #endregion
    }

    /// <summary>
    /// Reply to DeliverSm; per its own doc its MessageId is returned but not used.
    /// </summary>
    public class DeliverSmResp : PduRespItem
    {
        public DeliverSmResp() : base(SmppCommandId.DeliverSmResp) { }

        #region Structure
        /// <summary>
        /// This field is returned but not used.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string MessageId
        {
            get { return Parameters.GetString(SmppParameterId.MessageId); }
            set { Parameters[SmppParameterId.MessageId] = value; }
        }
        #endregion
    }
}
