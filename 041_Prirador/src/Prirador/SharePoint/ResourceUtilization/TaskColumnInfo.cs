/*
 * Serializable description of one task column: field id, display and internal names, type name,
 * width, schema XML and a read-only flag.
 */
using System;
using System.ComponentModel;

namespace Prirador.SharePoint.ResourceUtilization
{
    [Serializable]
    public class TaskColumnInfo
    {
        public Guid ID { get; set; }
        public string DisplayName { get; set; }
        public string InternalName { get; set; }
        public string Type { get; set; }
        public int Width { get; set; }
        public string SchemaXml { get; set; }
        public bool ReadOnlyField { get; set; }
    }
}
