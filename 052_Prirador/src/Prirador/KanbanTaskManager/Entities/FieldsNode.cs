/*
 * Represents the root Fields element, whose Field children deserialize straight into FieldNodes
 * with no wrapper element. The constructor starts the list empty rather than null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Prirador.KanbanTaskManager.Entities
{
    /// <summary>
    /// Fields node
    /// </summary>
    [XmlRoot("Fields")]
    public class FieldsNode
    {
        /// <summary>
        /// Init
        /// </summary>
        public FieldsNode()
        {
            FieldNodes = new List<FieldNode>();
        }

        [XmlElement("Field")]
        public List<FieldNode> FieldNodes { get; set; }

    }
}
