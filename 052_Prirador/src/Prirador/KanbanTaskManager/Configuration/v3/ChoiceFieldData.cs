namespace Prirador.KanbanTaskManager.Configuration.v3
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// Choice field; the list choices are grouped by source list.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ChoiceFieldData))]
    [ServiceKnownType(typeof(ChoiceFieldData))]
    public class ChoiceFieldData : FieldData
    {
        /// <summary>
        /// List choices
        /// </summary>
        [DataMember(Name = "listChoices")]
        public List<ChoicesData> listChoices { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether fill-in choices are allowed.
        /// </summary>
        [DataMember(Name = "fillIn")]
        public bool fillIn { get; set; }

        /// <summary>
        /// Gets or sets the pre-populated default values for a multi-value choice field.
        /// </summary>
        [DataMember(Name = "additionalChoices")]
        public IEnumerable<string> AdditionalChoices { get; set; }

        /// Constructor
        public ChoiceFieldData()
        {
            // Starts with an empty list so callers can add choices without a null check;
            // deserialization may still leave it null.
            listChoices = new List<ChoicesData>();
        }
    }

    /// <summary>
    /// Has no DataContract or DataMember attributes, so its wire names follow the serializer's
    /// defaults.
    /// </summary>
    public class ChoicesData
    {
        /// <summary>
        /// Gets or sets list id.
        /// </summary>
        public string ListID { get; set; }

        /// <summary>
        /// Gets or sets values
        /// </summary>
        public List<string> Values { get; set; }
    }
}
