/*
 * Wraps an alert notification PDU as typed properties over the inherited parameter collection.
 * Each getter reads an entry with GetByte or GetString, and each setter overwrites that entry, so
 * the object holds no values of its own. The source address and the ESME address each consist of a
 * Ton byte, an Npi byte and a string. PduItem.Create builds this type when parsing, but
 * PduItem.CreateResponseCommand throws NotSupportedException for this id, so no reply object is
 * ever produced for it.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    public class AlertNotification : PduItem
    {
        /// <summary>
        /// Seeds the header and the metadata default of every mandatory field, so unset properties
        /// still return a value.
        /// </summary>
        public AlertNotification() : base(SmppCommandId.AlertNotification) { }

        public Byte SourceAddrTon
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

        public Byte SourceAddrNpi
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

        public Byte EsmeAddrTon
        {
            get
            {
                return Parameters.GetByte(SmppParameterId.EsmeAddrTon);
            }
            set
            {
                Parameters[SmppParameterId.EsmeAddrTon] = value;
            }
        }

        public Byte EsmeAddrNpi
        {
            get
            {
                return Parameters.GetByte(SmppParameterId.EsmeAddrNpi);
            }
            set
            {
                Parameters[SmppParameterId.EsmeAddrNpi] = value;
            }
        }

        public String EsmeAddr
        {
            get
            {
                return Parameters.GetString(SmppParameterId.EsmeAddr);
            }
            set
            {
                Parameters[SmppParameterId.EsmeAddr] = value;
            }
        }
    }
}
