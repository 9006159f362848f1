/*
 * Data contract that pairs a culture name with a numeric UI culture identifier, serialized as
 * cultureName and UICulture.
 */
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    [DataContract]
    public class RegionalSetting
    {
        [DataMember(Name = "cultureName")]
        public string cultureName { get; set; }
        [DataMember(Name = "UICulture")]
        public uint UICulture { get; set; }
    }
}
