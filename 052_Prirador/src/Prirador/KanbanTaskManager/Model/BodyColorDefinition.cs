using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Model
{
    /// <summary>
    /// Represents a body color definition.
    /// </summary>
    [DataContract]
    public class BodyColorDefinition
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
        /// Gets or sets the condition.
        /// </summary>
        /// <value>
        /// The condition.
        /// </value>
        [DataMember(Name = "condition")]
        public string Condition { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        [DataMember(Name = "value")]
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the color.
        /// </summary>
        /// <value>
        /// The color.
        /// </value>
        [DataMember(Name = "color")]
        public string Color { get; set; }
    }
}
