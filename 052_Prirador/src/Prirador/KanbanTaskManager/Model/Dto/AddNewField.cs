/*
 * Request to add one field to several source lists, with flags for a date-only or rich-text
 * variant.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Configuration.v3;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    public class AddNewField
    {
        /// <summary>
        /// The DataMember names here are lower-camel keys, while the class itself carries no
        /// DataContract attribute.
        /// </summary>
        [DataMember(Name = "lists")]
        public List<SourceListData> Lists { get; set; }

        [DataMember(Name = "field")]
        public FieldData Field { get; set; }

        [DataMember(Name = "dateOnly")]
        public bool DateOnly { get; set; }

        [DataMember(Name = "isRich")]
        public bool IsRich { get; set; }
    }
}
