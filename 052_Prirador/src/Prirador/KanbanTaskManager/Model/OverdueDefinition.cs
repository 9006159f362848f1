using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Model
{
    /// <summary>
    /// Represents an overdue definition.
    /// </summary>
    [DataContract]
    public class OverdueDefinition
    {
        /// <summary>
        /// Gets or sets the field name.
        /// </summary>
        /// <value>
        /// The field name.
        /// </value>
        [DataMember(Name = "fieldName")]
        public string FieldName { get; set; }

        /// <summary>
        /// Gets or sets the color.
        /// </summary>
        /// <value>
        /// The color.
        /// </value>
        [DataMember(Name = "color")]
        public string Color { get; set; }

        /// <summary>
        /// Gets or sets the overdue enable flag.
        /// </summary>
        /// <value>
        /// The enable flag.
        /// </value>
        [DataMember(Name = "isEnable")]
        public bool IsEnable { get; set; }
    }
}
