/*
 * Describes one swimlane: its display name, the value that BuildLaneCaml compares against
 * (comma-separated for MultiChoice lanes), an alternate value, a row count, and flags for being
 * the default catch-all lane and for starting collapsed.
 */
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Configuration.v3
{
    [DataContract]
    public class SwimlaneDefinition
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }

        [DataMember(Name = "altValue")]
        public string AltValue { get; set; }

        [DataMember(Name = "rowCount")]
        public int RowCount { get; set; }

        [DataMember(Name = "isDefault")]
        public bool IsDefault { get; set; }

        [DataMember(Name = "isCollapsedByDefault")]
        public bool IsCollapsedByDefault { get; set; }

    }

}
