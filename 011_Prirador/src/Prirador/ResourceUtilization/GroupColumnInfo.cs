/*
 * Describes one grouping column by id, names, field type and schema, plus its sort direction.
 * DataSourceConfig holds two of these.
 */
using System;

namespace Prirador.ResourceUtilization
{
    [Serializable]
    public class GroupColumnInfo
    {
        public Guid ID { get; set; }

        public string DisplayName { get; set; }

        public string InternalName { get; set; }

        public string Type { get; set; }

        public string SchemaXml { get; set; }

        public bool Asc { get; set; }
    }
}
