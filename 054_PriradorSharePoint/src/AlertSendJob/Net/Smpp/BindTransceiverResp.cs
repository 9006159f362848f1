using System;
using System.Text;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    /// <summary>
    /// Bind request for a session that only transmits. Every field lives in the inherited
    /// Parameters collection keyed by SmppParameterId, so a property has no backing field and reads
    /// back whatever that collection holds.
    /// </summary>
    public class BindTransmitter : PduItem
    {
        /// <summary>
        /// Assigns through the properties, so each value lands in Parameters exactly as a later
        /// setter call would store it.
        /// </summary>
        public BindTransmitter(string SystemId, string Password, string SystemType, SmppProtocolVersion InterfaceVersion, byte AddrTon, byte AddrNpi, string AddressRange) : base(SmppCommandId.BindTransmitter) 
        {
            this.SystemId = SystemId;
            this.Password = Password;
            this.SystemType = SystemType;
            this.InterfaceVersion = InterfaceVersion;
            this.AddrTon = AddrTon;
            this.AddrNpi = AddrNpi;
            this.AddressRange = AddressRange;
        }

        /// <summary>
        /// Leaves every parameter unset; callers fill the properties afterwards.
        /// </summary>
        public BindTransmitter() : base(SmppCommandId.BindTransmitter) { }

        #region Structure
        /// <summary>
        /// Identifies the ESME system requesting to bind as a transmitter
        /// with the SMSC.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string SystemId
        {
            get { return Parameters.GetString(SmppParameterId.SystemId); }
            set { Parameters[SmppParameterId.SystemId] = value; }
        }
        /// <summary>
        /// Password may be used by the SMSC to authenticate the ESME
        /// requesting to bind.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string Password
        {
            get { return Parameters.GetString(SmppParameterId.Password); }
            set { Parameters[SmppParameterId.Password] = value; }
        }
        /// <summary>
        /// This is used to categorize the type of ESME that is binding to
        /// the SMSC (e.g. “VMS” for voice mail system).
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string SystemType
        {
            get { return Parameters.GetString(SmppParameterId.SystemType); }
            set { Parameters[SmppParameterId.SystemType] = value; }
        }
        /// <summary>
        /// Indicates the version of the SMPP protocol supported by the
        /// ESME.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public SmppProtocolVersion InterfaceVersion
        {
            // The version is stored as a raw byte, so a byte with no matching SmppProtocolVersion
            // member still casts without error and comes back as an unnamed enum value.
            get { return (SmppProtocolVersion)Parameters.GetByte(SmppParameterId.InterfaceVersion); }
            set { Parameters[SmppParameterId.InterfaceVersion] = (byte)value; }
        }
        /// <summary>
        /// Indicates Type of Number for ESME address(es) served via
        /// this SMPP transmitter session.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte AddrTon
        {
            get { return Parameters.GetByte(SmppParameterId.AddrTon); }
            set { Parameters[SmppParameterId.AddrTon] = value; }
        }
        /// <summary>
        /// Numbering Plan Indicator for ESME address(es) served via this
        /// SMPP transmitter session.
        /// </summary>
        /// <remarks>Required = true</remarks>
        public byte AddrNpi
        {
            get { return Parameters.GetByte(SmppParameterId.AddrNpi); }
            set { Parameters[SmppParameterId.AddrNpi] = value; }
        }
        /// <summary>
        /// An SMPP Address Range. 
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string AddressRange
        {
            get { return Parameters.GetString(SmppParameterId.AddressRange); }
            set { Parameters[SmppParameterId.AddressRange] = value; }
        }
        #endregion
    }

    /// <summary>
    /// Reply to BindTransmitter. Its only field of its own is SystemId; any status handling comes
    /// from PduRespItem.
    /// </summary>
    public class BindTransmitterResp : PduRespItem
    {
        public BindTransmitterResp() : base(SmppCommandId.BindTransmitterResp) { }

        #region Structure
        /// <summary>
        /// SMSC unique identifier
        /// </summary>
        /// <remarks>Required = true</remarks>
        public string SystemId
        {
            get { return Parameters.GetString(SmppParameterId.SystemId); }
            set { Parameters[SmppParameterId.SystemId] = value; }
        }
        #endregion
    }
}
