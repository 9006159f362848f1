using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Model
{
    /// <summary>
    /// The JSON key "isEnable" is the contract; the misspelled property name can change without
    /// affecting stored data.
    /// </summary>
    [KnownType(typeof(Field))]
    [DataContract]
    public class FilterDefinition
    {
        /// <summary>
        /// Gets or sets the field.
        /// </summary>
        /// <value>
        /// The Field.
        /// </value>
        [DataMember(Name = "field")]
        public Field Field { get; set; }

        /// <summary>
        /// Gets or sets the Filter enable flag.
        /// </summary>
        /// <value>
        /// The enable flag.
        /// </value>
        [DataMember(Name = "isEnable")]
        public bool IsEnbale { get; set; }
    }
}
