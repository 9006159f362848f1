using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// An operating system: product, editions and service pack, read from a licence's OS limit or
    /// taken from this machine. No copy holds it; written from its callers (OSLimit,
    /// SecureLicenseManager).
    /// </summary>
    [Serializable]
    public sealed class OSRecord
    {
        private static OSRecord _thisMachine;

        public OSProduct Product;
        public OSEditions Editions;
        public int ServicePack;

        public static OSRecord ThisMachine
        {
            get
            {
                if (_thisMachine == null)
                {
                    OSRecord record = new OSRecord();
                    OperatingSystem os = Environment.OSVersion;
                    if (os.Platform == PlatformID.Win32NT)
                    {
                        Version v = os.Version;
                        record.Product = v.Major >= 6 ? OSProduct.WindowsVista : v.Major == 5 ? (v.Minor == 0 ? OSProduct.Windows2000 : v.Minor == 1 ? OSProduct.WindowsXP : OSProduct.Windows2003) : OSProduct.WindowsNT;
                    }
                    else
                    {
                        record.Product = OSProduct.Unknown;
                    }
                    record.Editions = Environment.Is64BitOperatingSystem ? OSEditions.SixtyFourBit : OSEditions.ThirtyTwoBit;
                    _thisMachine = record;
                }
                return _thisMachine;
            }
        }

        /// <summary>
        /// True when this record falls within the given one: same product (or none given), every
        /// edition flag it names, and at least its service pack.
        /// </summary>
        public bool Matches(OSRecord other)
        {
            if (other.Product != OSProduct.NotSet && other.Product != Product)
                return false;
            if ((Editions & other.Editions) != other.Editions)
                return false;
            return ServicePack >= other.ServicePack;
        }

        public bool ReadXml(XmlReader reader)
        {
            string value = reader.GetAttribute("product");
            if (value != null)
                Product = (OSProduct)Enum.Parse(typeof(OSProduct), value);
            value = reader.GetAttribute("editions");
            if (value != null)
                Editions = (OSEditions)Enum.Parse(typeof(OSEditions), value);
            value = reader.GetAttribute("servicePack");
            if (value != null)
                ServicePack = XmlConvert.ToInt32(value);
            reader.Skip();
            return true;
        }

        public bool WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("OSRecord");
            if (Product != OSProduct.NotSet)
                writer.WriteAttributeString("product", Product.ToString());
            if (Editions != OSEditions.NotSet)
                writer.WriteAttributeString("editions", Editions.ToString());
            if (ServicePack != 0)
                writer.WriteAttributeString("servicePack", XmlConvert.ToString(ServicePack));
            writer.WriteEndElement();
            return true;
        }
    }
}
