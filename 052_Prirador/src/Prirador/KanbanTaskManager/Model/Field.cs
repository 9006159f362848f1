using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Model
{
    /// <summary>
    /// Describes a list field; InternalName, not the display name, identifies it in the list.
    /// </summary>
    [DataContract]
    public class Field
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the internalName.
        /// </summary>
        /// <value>
        /// The internal name.
        /// </value>
        [DataMember(Name = "internalName")]
        public string InternalName { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        [DataMember(Name = "type")]
        public string Type { get; set; }
    }
}
