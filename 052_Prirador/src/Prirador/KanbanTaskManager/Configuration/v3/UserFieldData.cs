namespace Prirador.KanbanTaskManager.Configuration.v3
{
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using Microsoft.SharePoint;

    /// <summary>
    /// Represents a field of type user in json format.
    /// </summary>
    [DataContract]
    [KnownType(typeof(UserFieldData))]
    [ServiceKnownType(typeof(UserFieldData))]
    public class UserFieldData : FieldData
    {
        /// <summary>
        /// Gets or sets type of allowed values.
        /// </summary>
        [DataMember(Name = "mode")]
        public SPFieldUserSelectionMode mode { get; set; }

        /// <summary>
        /// Gets or sets group id.
        /// </summary>
        [DataMember(Name = "group")]
        public int group { get; set; }
    }
}
