/*
 * Data contract for adding labels. It names the site by URL, the list by GUID and the field by
 * internal name, and carries the label names to add.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    [DataContract]
    public class NewLabel
    {
        [DataMember(Name = "webUrl")]
        public string WebUrl { get; set; }

        [DataMember(Name = "listID")]
        public Guid ListID { get; set; }

        [DataMember(Name = "internalName")]
        public string InternalName { get; set; }

        [DataMember(Name = "labelsNames")]
        public List<string> LabelsNames { get; set; }
    }
}
