/*
 * Data contract pairing a culture name, such as en-US, with a UI culture LCID, such as 1033,
 * serialized under the JSON keys cultureName and UICulture.
 */
using System.Runtime.Serialization;

namespace Prirador.ResourceManager.Model
{
    [DataContract]
    public class RegionalSetting
    {
        private string _cultureName;
        [DataMember(Name = "cultureName")]
        public string cultureName {
            get { return _cultureName; }
            set { _cultureName = value; }
        }
        private uint _uiCulture;
        [DataMember(Name = "UICulture")]
        public uint UICulture
        {
            get { return _uiCulture; }
            set { _uiCulture = value; }
        }
    }
}
