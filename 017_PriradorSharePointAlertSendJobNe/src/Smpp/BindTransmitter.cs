/*
 * Builds the request a sending client uses to identify itself. Its properties are typed views over
 * entries in the inherited parameter collection. The full constructor writes all seven values
 * through those properties. The parameterless constructor exists for PduItem.Create, which the
 * parser calls before it overwrites the mandatory defaults with data from the wire.
 * PduItem.CreateResponseCommand answers this request with a BindTransmitterResp that carries the
 * same sequence number.
 */
using System;
using System.Text;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    /// <summary>
    /// This PDU command is issued by the ESME to provide an SMSC with its 
    /// identification. It may be used by the SMSC for access control 
    /// purposes, or to select particular ESME specific functions. 
    /// This command is issued by the ESME after the network level connection
    /// has been established and no other commands may be sent
    /// over the session until a Bind_Transmitter_Resp is
    /// received by the ESME from the SMSC.
    /// 
    /// Response: generic_nack, bind_transmitter_resp
    /// </summary>
    public class BindTransmitter : PduItem
    {
        /// <summary>
        /// Values are stored unchanged through the property setters. Strings are only turned into
        /// ASCII bytes with a trailing zero later, when WriteBuffer runs.
        /// </summary>
        public BindTransmitter(
            String strSystemId,
            String strPassword,
            String strSystemType,
            SmppProtocolVersion smpInterfaceVersion,
            byte bAddrTon,
            byte bAddrNpi,
            String strAddressRange)
            : base(SmppCommandId.BindTransmitter)
        {
            this.SystemId = strSystemId;
            this.Password = strPassword;
            this.SystemType = strSystemType;

            this.InterfaceVersion = smpInterfaceVersion;

            this.AddrTon = bAddrTon;
            this.AddrNpi = bAddrNpi;
            this.AddressRange = strAddressRange;
        }

        public BindTransmitter() : base (SmppCommandId.BindTransmitter) { }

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

        /// <summary>
        /// Kept as an ordinary string entry, and written as ASCII text with a terminating zero like
        /// the other strings.
        /// </summary>
        public String Password
        {
            get
            {
                return Parameters.GetString(SmppParameterId.Password);
            }
            set
            {
                Parameters[SmppParameterId.Password] = value;
            }
        }

        public String SystemType
        {
            get
            {
                return Parameters.GetString(SmppParameterId.SystemType);
            }
            set
            {
                Parameters[SmppParameterId.SystemType] = value;
            }
        }

        /// <summary>
        /// Stored as one byte and cast back to SmppProtocolVersion when read, so a byte that
        /// matches no named member keeps its number.
        /// </summary>
        public SmppProtocolVersion InterfaceVersion
        {
            get
            {
                return (SmppProtocolVersion)Parameters.GetByte(SmppParameterId.InterfaceVersion);
            }
            set
            {
                Parameters[SmppParameterId.InterfaceVersion] = (byte)value;
            }
        }

        public byte AddrTon
        {
            get
            {
                return Parameters.GetByte(SmppParameterId.AddrTon);
            }
            set
            {
                Parameters[SmppParameterId.AddrTon] = value;
            }
        }

        public byte AddrNpi
        {
            get
            {
                return Parameters.GetByte(SmppParameterId.AddrNpi);
            }
            set
            {
                Parameters[SmppParameterId.AddrNpi] = value;
            }
        }

        /// <summary>
        /// An empty range still occupies one zero byte on the wire.
        /// </summary>
        public String AddressRange
        {
            get
            {
                return Parameters.GetString(SmppParameterId.AddressRange);
            }
            set
            {
                Parameters[SmppParameterId.AddressRange] = value;
            }
        }
    }
}
