/*
 * Data contract that wraps one text value, serialized under the name value.
 */
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    [DataContract]
    public class ResourceText
    {
        [DataMember(Name = "value")]
        public string Value { get; set; }
    }
}
