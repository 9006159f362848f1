/*
 * Data contract carrying a culture name and a numeric UI culture, serialized under the keys
 * cultureName and UICulture.
 */
using System.Runtime.Serialization;

namespace Prirador.SharePoint.FileDownloader.Model
{
    [DataContract]
    public class RegionalSetting
    {
        [DataMember(Name = "cultureName")]
        public string cultureName { get; set; }
        [DataMember(Name = "UICulture")]
        public uint UICulture { get; set; }

        public RegionalSetting() { }
    }
}
