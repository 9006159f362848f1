using System;
using System.Text;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    /// <summary>
    /// Message submission that has no short message body among its declared properties, unlike
    /// DeliverSm below.
    /// </summary>
    public class DataSm : PduItem
    {
        public DataSm() : base(SmppCommandId.DataSm) { }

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
            // Kept as a raw byte; the class does no flag checking, so callers compose the bit
            // values themselves.
            get { return Parameters.GetByte(SmppParameterId.EsmClass); }
            set { Parameters[SmppParameterId.EsmClass] = value; }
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
        /// Defines the encoding scheme of the short message user data.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte DataCoding
        {
            get { return Parameters.GetByte(SmppParameterId.DataCoding); }
            set { Parameters[SmppParameterId.DataCoding] = value; }
        }
        #endregion
    }

    /// <summary>
    /// Reply to DataSm carrying the message centre's id for the message.
    /// </summary>
    public class DataSmResp : PduRespItem
    {
        public DataSmResp() : base(SmppCommandId.DataSmResp) { }

        #region Structure
        /// <summary>
        /// This field contains the SMSC Message ID of the submitted message.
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
