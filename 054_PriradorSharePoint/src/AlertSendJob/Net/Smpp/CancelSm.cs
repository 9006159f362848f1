using System;
using System.Text;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    /// <summary>
    /// Request to cancel a message already handed to the message centre, picked out by MessageId
    /// together with the source and destination addresses.
    /// </summary>
    public class CancelSm : PduItem
    {
        public CancelSm() : base(SmppCommandId.CancelSm) { }

        #region Structure
        /// <summary>
        /// This field is relevant only where the original message was submitted
        /// specifying a service_type.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string ServiceType
        {
            get { return Parameters.GetString(SmppParameterId.ServiceType); }
            set { Parameters[SmppParameterId.ServiceType] = value; }
        }
        /// <summary>
        /// Set to the message_id of message to be cancelled.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string MessageId
        {
            get { return Parameters.GetString(SmppParameterId.MessageId); }
            set { Parameters[SmppParameterId.MessageId] = value; }
        }
        /// <summary>
        /// Type of Number (TON) for source (originating) address.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte SourceAddrTon
        {
            get { return Parameters.GetByte(SmppParameterId.SourceAddrTon); }
            set { Parameters[SmppParameterId.SourceAddrTon] = value; }
        }
        /// <summary>
        /// Numbering Plan Indicator for source (originating) address.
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
        /// Type of Number (TON) for destination address.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte DestAddrTon
        {
            get { return Parameters.GetByte(SmppParameterId.DestAddrTon); }
            set { Parameters[SmppParameterId.DestAddrTon] = value; }
        }
        /// <summary>
        /// Numbering Plan Indicator for destination address.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte DestAddrNpi
        {
            get { return Parameters.GetByte(SmppParameterId.DestAddrNpi); }
            set { Parameters[SmppParameterId.DestAddrNpi] = value; }
        }
        /// <summary>
        /// Destination address of message.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string DestinationAddr
        {
            get { return Parameters.GetString(SmppParameterId.DestinationAddr); }
            set { Parameters[SmppParameterId.DestinationAddr] = value; }
        }
        #endregion
    }

    /// <summary>
    /// Carries no fields of its own beyond what PduRespItem provides.
    /// </summary>
    public class CancelSmResp : PduRespItem
    {
        public CancelSmResp() : base(SmppCommandId.CancelSmResp) { }
    }
}
