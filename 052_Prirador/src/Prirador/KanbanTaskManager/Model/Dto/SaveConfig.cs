/*
 * Data contract for saving a board. It carries the site URL, a source URL, the web part ID as a
 * string and the BoardConfig to store.
 */
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Configuration.v3;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    [DataContract]
    public class SaveConfig
    {
        [DataMember(Name = "webUrl")]
        public string WebUrl { get; set; }

        [DataMember(Name = "sourceUrl")]
        public string SourceUrl { get; set; }

        [DataMember(Name = "webPartID")]
        public string WebPartID { get; set; }

        [DataMember(Name = "config")]
        public BoardConfig Config { get; set; }
    }
}
