/*
 * Data-contract holder for field names serialized as "fields"; the constructor starts the list
 * empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Configuration.v3
{
    [Serializable, DataContract]
    public class CalloutDefinition
    {
        public CalloutDefinition() { Fields = new List<string>(); }

        [DataMember(Name = "fields")]
        public List<string> Fields { get; set; }
    }
}
