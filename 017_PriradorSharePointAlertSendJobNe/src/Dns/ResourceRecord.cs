/*
 * Parses one resource record from the current position of a shared Pointer: name, type, class, TTL
 * and data length, then the data itself. Only SRV data is decoded, into an SRVRecord; for every
 * other type the data is skipped. In both cases the pointer ends just past this record, so the
 * next record can be read with the same pointer.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Dns
{
    using System;

    /// <summary>
    /// Represents a generic DNS resource record.
    /// </summary>
    public class ResourceRecord
    {

        private readonly string    domain;
        private readonly DnsType   type;
        private readonly DnsClass  @class;
        private readonly int       ttl;
        private readonly SRVRecord record;

        /// <summary>Gets the domain name of the resource record.</summary>
        public string Domain
        {
            get
            {
                return domain;
            }

        }

        /// <summary>Gets the RR type code of the resource record.</summary>
        public DnsType Type
        {
            get
            {
                return type;
            }

        }

        /// <summary>Gets the RR class code of the resource record</summary>
        public DnsClass Class
        {
            get
            {
                return @class;
            }

        }

        /// <summary>Gets the ttl of the resource record.</summary>
        public int Ttl
        {
            get
            {
                return ttl;
            }

        }

        /// <summary>Gets the actual record for this specific type. A <see langword="null"/> reference will be
        /// returned if the resource type is not SRV.</summary>
        public SRVRecord Record
        {
            get
            {
                return record;
            }

        }

        /// <summary>
        /// Initializes a new <see cref="Prirador.SharePoint.AlertSendJob.Net.Dns.ResourceRecord"/> class.
        /// </summary>
        /// <param name="pointer">The ponter to the rawRecord.</param>
        internal ResourceRecord(Pointer pointer)
        {
            domain = pointer.NextString();
            type   = (DnsType)pointer.NextShort();
            @class = (DnsClass)pointer.NextShort();
            ttl    = pointer.NextInt();
            // The length is read before the switch because unsupported types need it to skip their
            // data. The SRV branch instead relies on SRVRecord consuming exactly the record's
            // bytes.
            int rdlength=pointer.NextShort();  
            switch (type)
            {
                case DnsType.SRV:
                    record = new SRVRecord(pointer);
                    break;
                default:
                    // Adding to Index moves past the data without reading it; for example, an A
                    // record with length 4 advances four bytes.
                    pointer.Index += rdlength; //skip data for unsupported types
                    break;
            }       
        }
    }

}
