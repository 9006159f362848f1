/*
 * Holds the priority, weight, port and target read from an SRV record's data, and orders records
 * for Resolver.SRVLookup. The constructor reads the three 16-bit fields and then the target name
 * from a shared Pointer in wire order, advancing it past the data.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Dns
{
    using System;

    /// <summary>
    /// Represents an SRV record that was received within a DNS query.
    /// </summary>
    public class SRVRecord : IComparable
    {
        
        private int    priority;
        private int    weight;
        private int    port;
        private string target;

        /// <summary>
        /// Initializes a new instance of the <see cref="Prirador.SharePoint.AlertSendJob.Net.Dns.SRVRecord"/> class.
        /// </summary>
        /// <param name="pointer">The pointer to the SRV record from a nameserver.</param>
        internal SRVRecord(Pointer pointer)
        {
          
                // Each 16-bit field is cast to ushort first so that values above 32767 stay
                // positive: bytes 0xC3 0x50 read as the short -15536 but give port 50000.
                priority = (ushort)pointer.NextShort();
                weight   = (ushort)pointer.NextShort();
                port     = (ushort)pointer.NextShort();
                // The target may end in a compression pointer, which NextString follows without
                // moving this pointer beyond the pointer's two bytes.
                target   = pointer.NextString();
          
        }

        /// <summary>Gets the priority for this target.</summary>
        public int Priority
        {
            get
            {
                return priority;
            }

        }

        /// <summary>Gets the weight for this target.</summary>
        public int Weight
        {
            get
            {
                return weight;
            }

        }

        /// <summary>Gets the port this service listens on.</summary>
        public int Port
        {
            get
            {
                return port;
            }

        }

        /// <summary>Gets the target host.</summary>
        public string Target
        {
            get
            {
                return target;
            }

        }

        /// <summary>
        /// Returns a string representation of the SRV record.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="Prirador.SharePoint.AlertSendJob.Net.Dns.SRVRecord"/>.</returns>
        public override string ToString()
        {
            return string.Format("\n   priority   = {0}\n   weight     = {1}\n   port       = {2}\n   target     = {3}",
                priority, weight, port, target);           
        }

        /// <summary>Compares used to sort the SRV records by priority first then by weight.</summary>
        public int CompareTo(object obj)
        {
            // The cast throws InvalidCastException for an argument that is not an SRVRecord, and a
            // null argument fails on the field access.
            SRVRecord record = (SRVRecord)obj;
            
            if (priority < record.priority)
            {
                return -1;    
            }

            if (priority > record.priority)
            {
                return 1;
            }

            // Weight sorts in reverse. With equal priority 10, a record of weight 60 comes before
            // one of weight 5, and a record of priority 5 comes before both.
            if (weight > record.weight)
            {
                return -1;
            }

            if (weight < record.weight)
            {
                return 1;
            }

            return 0;
        }
    }

}
