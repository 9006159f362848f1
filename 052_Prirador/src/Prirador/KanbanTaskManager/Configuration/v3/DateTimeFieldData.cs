namespace Prirador.KanbanTaskManager.Configuration.v3
{
    using System;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// Represents a field of type DateTime in json format.
    /// </summary>
    [DataContract]
    [KnownType(typeof(DateTimeFieldData))]
    [ServiceKnownType(typeof(DateTimeFieldData))]
    public class DateTimeFieldData : FieldData
    {
        /// <summary>
        /// Gets or sets a value indicating whether only the date is displayed.
        /// </summary>
        [DataMember(Name = "dateOnly")]
        public bool dateOnly { get; set; }
    }
}
