namespace Prirador.KanbanTaskManager.Configuration.v3
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// Represents a field of type lookup in json format.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(LookupFieldData))]
    [KnownType(typeof(LookupValue))]
    [KnownType(typeof(FieldData))]
    [ServiceKnownType(typeof(LookupValue))]
    [ServiceKnownType(typeof(FieldData))]
    [ServiceKnownType(typeof(LookupFieldData))]
    public class LookupFieldData : FieldData
    {
        /// <summary>
        /// Gets or sets lookup values
        /// </summary>
        [DataMember(Name = "lookups")]
        public List<LookupValue> lookups { get; set; }

        /// <summary>
        /// Gets or sets web url.
        /// </summary>
        [DataMember(Name = "webUrl")]
        public string webUrl { get; set; }

        /// <summary>
        /// Gets or sets list Id.
        /// </summary>
        [DataMember(Name = "listId")]
        public string listId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether it is self lookup.
        /// </summary>
        [DataMember(Name = "isSelf")]
        public bool isSelf { get; set; }

        /// <summary>
        /// Gets or sets list name.
        /// </summary>
        [DataMember(Name = "lookupList")]
        public string lookupList { get; set; }

        /// <summary>
        /// Gets or sets title field name.
        /// </summary>
        [DataMember(Name = "titleField")]
        public string titleField { get; set; }
    }

    /// <summary>
    /// One looked-up item: its display name, item id and the list it comes from, each held as a
    /// string.
    /// </summary>
    [DataContract]
    [KnownType(typeof(LookupValue))]
    [ServiceKnownType(typeof(LookupValue))]
    public class LookupValue
    {
        /// <summary>
        /// Gets or sets name.
        /// </summary>
        [DataMember(Name = "name")]
        public string name { get; set; }

        /// <summary>
        /// Gets or sets id.
        /// </summary>
        [DataMember(Name = "id")]
        public string id { get; set; }

        /// <summary>
        /// Gets or sets list id.
        /// </summary>
        [DataMember(Name = "listId")]
        public string listId { get; set; }
    }

    /// <summary>
    /// One page of lookup values returned for a list, together with the total number of matches.
    /// </summary>
    [DataContract]
    [KnownType(typeof(LookupValueResult))]
    [ServiceKnownType(typeof(LookupValueResult))]
    public class LookupValueResult
    {
        /// <summary>
        /// Total number of matching items, which can be larger than the count of values in this
        /// page.
        /// </summary>
        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }

        [DataMember(Name = "values")]
        public List<LookupValue> values { get; set; }

        /// <summary>
        /// Identifies the list the values were read from.
        /// </summary>
        [DataMember(Name = "listId")]
        public string listId { get; set; }
    }
}
