using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Configuration.v3
{
    [Serializable, DataContract]
    public class FormDefinition
    {

        /// <summary>
        /// DataContractSerializer does not run constructors, so Fields may be null after
        /// deserialization.
        /// </summary>
        public FormDefinition() { Fields = new List<string>(); }

        /// <summary>
        /// Gets or sets a value indicating whether [open by db click].
        /// </summary>
        /// <value><c>true</c> if [open by db click]; otherwise, <c>false</c>.</value>
        [DataMember(Name = "openByDbClick")]
        public bool OpenByDbClick { get; set; }

        [DataMember(Name = "useSPForm")]
        public bool UseSPForm { get; set; }

        [DataMember(Name = "fields")]
        public List<string> Fields { get; set; }
    }
}
