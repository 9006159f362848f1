namespace Prirador.KanbanTaskManager.Configuration.v3
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// Represents a field of type currency in json format.
    /// </summary>
    [DataContract]
    [KnownType(typeof(CurrencyFieldData))]
    [ServiceKnownType(typeof(CurrencyFieldData))]
    public class CurrencyFieldData : FieldData
    {
        /// <summary>
        /// Gets or sets a currency locale Id.
        /// </summary>
        [DataMember(Name = "currencyLocaleId")]
        public int currencyLocaleId { get; set; }
    }
}
