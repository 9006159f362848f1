namespace Prirador.KanbanTaskManager.Configuration.v3
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// Represents a field of type number in json format.
    /// </summary>
    [DataContract]
    [KnownType(typeof(NumberFieldData))]
    [ServiceKnownType(typeof(NumberFieldData))]
    public class NumberFieldData : FieldData
    {
        /// <summary>
        /// Gets or sets a value indicating whether it is percent.
        /// </summary>
        [DataMember(Name = "isPercentage")]
        public bool isPercentage { get; set; }
    }
}
