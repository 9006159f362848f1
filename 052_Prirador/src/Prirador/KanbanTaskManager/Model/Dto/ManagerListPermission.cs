/*
 * Data contract that wraps a single boolean permission flag, serialized under the name value.
 */
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    [DataContract]
    public class ManagerListPermission
    {
        [DataMember(Name = "value")]
        public bool Value { get; set; }
    }
}
