/*
 * Holds one SMPP destination in one of two shapes, chosen by Type: an SME address made of TON, NPI
 * and an address string, or a distribution list name. Each constructor fills only the fields of
 * its own shape and leaves the rest at their defaults.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    public class DestinationAddress
    {
        /// <summary>
        /// Every field starts at zero or an empty string, so a parameterless instance is an SME
        /// address with TON 0, NPI 0 and an empty address, and no field is null.
        /// </summary>
        private byte m_DestAddrTon = (byte)0;
        private byte m_DestAddrNpi = (byte)0;
        private DestinationAddressType m_Type = DestinationAddressType.SMEAddress;
        private string m_DestAddr = string.Empty;
        private string m_DlName = string.Empty;

        public DestinationAddress()
        {
        }
        public DestinationAddress(DestinationAddressType type)
        {
            m_Type = type;
        }

        public DestinationAddress(byte DestAddrTon, byte DestAddrNpi, string DestAddr)
        {
            this.Type = DestinationAddressType.SMEAddress;
            m_DestAddrTon = DestAddrTon;
            m_DestAddrNpi = DestAddrNpi;
            m_DestAddr = DestAddr;
        }

        /// <summary>
        /// A list name switches Type to DistributionListName, while TON, NPI and DestAddr stay at
        /// 0, 0 and empty.
        /// </summary>
        public DestinationAddress(string DlName)
        {
            m_Type = DestinationAddressType.DistributionListName;
            m_DlName = DlName;
        }

        /// <summary>
        /// Type has a plain setter, so changing it later neither clears nor checks the fields of
        /// the other shape.
        /// </summary>
        public DestinationAddressType Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }
        public byte DestAddrTon
        {
            get { return m_DestAddrTon; }
            set { m_DestAddrTon = value; }
        }
        public byte DestAddrNpi
        {
            get { return m_DestAddrNpi; }
            set { m_DestAddrNpi = value; }
        }
        public string DestAddr
        {
            get { return m_DestAddr; }
            set { m_DestAddr = value; }
        }
        public string DlName
        {
            get { return m_DlName; }
            set { m_DlName = value; }
        }
    }
}
