using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Model
{
    /// <summary>
    /// Serialized under "taskPermissionDefinition" inside WebPartConfig; the file name does not
    /// matter to the contract.
    /// </summary>
    [DataContract]
    public class TaskPermissionDefinition
    {
        /// <summary>
        /// Gets or sets the kanban "Own Tasks Only" mode flag.
        /// </summary>
        /// <value>
        /// The mode flag.
        /// </value>
        [DataMember(Name = "isOwnTasksMode")]
        public bool IsOwnTasksMode { get; set; }

        /// <summary>
        /// Gets or sets the Managers user names list.
        /// </summary>
        /// <value>
        /// The user names list.
        /// </value>
        [DataMember(Name = "managerLoginNames")]
        public System.Collections.Generic.List<string> ManagerLoginNames { get; set; }
    }
}
