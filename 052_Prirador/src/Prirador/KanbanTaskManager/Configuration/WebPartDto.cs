using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Configuration
{
    /// <summary>
    /// KanbanTaskManager WebPart settings store class
    /// </summary>
    [DataContract]
    public class WebPartDto
    {
        /// <summary> Kanban WebPart ID
        /// </summary>
        [DataMember]
        public string WebPartID { get; set; }

        /// <summary>
        /// Produces the serialized form of this object through SerializeHelper.
        /// </summary>
        internal string ToSerializedString()
        {
            return SerializeHelper.Serialize(this);
        }
    }
}
