namespace Prirador.KanbanTaskManager.Configuration.v3
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// Represents a field of type a string in json format.
    /// </summary>
    [DataContract]
    [KnownType(typeof(MultiLineFieldData))]
    [ServiceKnownType(typeof(MultiLineFieldData))]
    public class MultiLineFieldData : FieldData
    {
        /// <summary>
        /// Gets or sets a value indicating whether the field is have an Rich Text.
        /// </summary>
        [DataMember(Name = "isRich")]
        public bool isRich { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this multi-line field display the existing text and a place to type new text.
        /// </summary>
        [DataMember(Name = "appendOnly")]
        public bool appendOnly { get; set; }
    }
}
