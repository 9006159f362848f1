/*
 * Serializable description of one grouping column: field id, display and internal names, type
 * name, schema XML and the Asc flag.
 */
using System;
using System.ComponentModel;

namespace Prirador.SharePoint.ResourceUtilization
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
