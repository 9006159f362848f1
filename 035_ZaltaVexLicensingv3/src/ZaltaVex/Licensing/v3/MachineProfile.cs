using System;
using Microsoft.SharePoint.Administration;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// The profile of a SharePoint server (its farm id and server id), as a hash that activation profiles store and compare.
    /// No copy holds it under any name; written from its callers (ActivationProfile,
    /// ActivationLimit, LicenseServerLimit, SecureLicenseContext). The hash is "L" or "D" (laptop
    /// or desktop) followed by one part per hardware entry; CompareHash counts differing parts.
    /// </summary>
    public sealed class MachineProfile
    {
        private static MachineProfile _profile;
        private readonly MachineProfileEntryCollection _hardware;

        public MachineProfile(MachineProfileEntryCollection hardware)
        {
            _hardware = hardware;
        }

        public MachineProfileEntryCollection HardwareList
        {
            get { return _hardware; }
        }

        /// <summary>This machine, with the default hardware list.</summary>
        public static MachineProfile Profile
        {
            get
            {
                if (_profile == null)
                    _profile = GetDefaultProfile();
                return _profile;
            }
        }

        public static MachineProfile GetDefaultProfile()
        {
            MachineProfileEntryCollection list = new MachineProfileEntryCollection();
            list.Add(new MachineProfileEntry(MachineProfileEntryType.FarmID));
            list.Add(new MachineProfileEntry(MachineProfileEntryType.ServerID));
            return new MachineProfile(list);
        }

        public static bool CheckIsDefault(MachineProfileEntryCollection hardware)
        {
            MachineProfileEntryCollection defaults = GetDefaultProfile().HardwareList;
            if (hardware == null || hardware.Count != defaults.Count)
                return false;
            for (int i = 0; i < defaults.Count; i++)
                if (hardware[i].Type != defaults[i].Type)
                    return false;
            return true;
        }

        /// <summary>Laptops report a battery; none does here, so every machine is a desktop.</summary>
        public static bool IsLaptop
        {
            get
            {
                try { return System.Windows.Forms.SystemInformation.PowerStatus.BatteryChargeStatus != System.Windows.Forms.BatteryChargeStatus.NoSystemBattery && System.Windows.Forms.SystemInformation.PowerStatus.BatteryChargeStatus != System.Windows.Forms.BatteryChargeStatus.Unknown; }
                catch (NotImplementedException) { return false; } // Mono's X11 driver has no power status
            }
        }

        public static MachineType MachineType
        {
            get { return IsLaptop ? MachineType.Laptop : MachineType.Desktop; }
        }

        public static bool IsLaptopHash(string hash)
        {
            return hash != null && hash.StartsWith("L");
        }

        public string GetComparableHash(bool partial)
        {
            return GetComparableHash(partial, null);
        }

        public string GetComparableHash(bool partial, string prefix)
        {
            StringBuilder hash = new StringBuilder(prefix);
            hash.Append(IsLaptop ? "L" : "D");
            foreach (MachineProfileEntry entry in _hardware)
            {
                hash.Append('-');
                hash.Append(HashValue(ReadValue(entry.Type), partial ? 2 : 4));
            }
            return hash.ToString();
        }

        /// <summary>
        /// The number of hardware parts of the stored hash that differ from this machine's; when
        /// the file was moved, the server is not counted.
        /// </summary>
        public static int CompareHash(string hash, MachineProfile profile, bool fileMoved)
        {
            if (hash == null)
                return int.MaxValue;
            string[] stored = hash.Split('-');
            string[] current = profile.GetComparableHash(false).Split('-');
            int differences = Math.Abs(stored.Length - current.Length);
            for (int i = 1; i < Math.Min(stored.Length, current.Length); i++)
            {
                if (fileMoved && i - 1 < profile._hardware.Count && profile._hardware[i - 1].Type == MachineProfileEntryType.ServerID)
                    continue;
                if (string.Compare(stored[i], current[i], true) != 0)
                    differences++;
            }
            return differences;
        }

        /// <summary>The farm's or the licensed server's id: a SharePoint machine is known by them.</summary>
        private static string ReadValue(MachineProfileEntryType type)
        {
            switch (type & MachineProfileEntryType.TypeMask)
            {
                case MachineProfileEntryType.FarmID:
                    return SPFarm.Local != null ? SPFarm.Local.Id.ToString() : string.Empty;
                case MachineProfileEntryType.ServerID:
                    return (LicenseHelper.Server ?? SPServer.Local).Id.ToString();
                default:
                    return string.Empty;
            }
        }

        private static string HashValue(string value, int length)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                return BitConverter.ToString(bytes, 0, length / 2).Replace("-", string.Empty);
            }
        }
    }

    /// <summary>
    /// One hardware item of a machine profile. No copy holds it; written from ActivationProfile,
    /// which reads and writes it as an "Entry" element.
    /// </summary>
    [Serializable]
    public sealed class MachineProfileEntry
    {
        private MachineProfileEntryType _type;

        public MachineProfileEntry()
        {
        }

        public MachineProfileEntry(MachineProfileEntryType type)
        {
            _type = type;
        }

        public MachineProfileEntryType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public void ReadFromXml(XmlReader reader)
        {
            string type = reader.GetAttribute("type");
            if (type != null)
                _type = (MachineProfileEntryType)XmlConvert.ToInt32(type);
            reader.Skip();
        }

        public void WriteToXml(XmlWriter writer)
        {
            writer.WriteStartElement("Entry");
            writer.WriteAttributeString("type", XmlConvert.ToString((int)_type));
            writer.WriteEndElement();
        }
    }
}
