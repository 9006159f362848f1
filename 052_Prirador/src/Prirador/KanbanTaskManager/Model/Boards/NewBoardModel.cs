/*
 * Reads a new-board request from JSON, mapping the keys listName, source and webpartID onto Name,
 * Source and WebPartID; FromJson checks the string with Guard before SerializeHelper deserializes
 * it.
 */
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Model.Boards
{
    [DataContract]
    internal class NewBoardModel
    {
        [DataMember(Name = "listName")]
        public string Name { get; set; }

        [DataMember(Name = "source")]
        public string Source { get; set; }

        [DataMember(Name = "webpartID")]
        public string WebPartID { get; set; }

        internal static NewBoardModel FromJson(string JSON)
        {
            Guard.ThrowIfNullOrEmpty(JSON, "JSON");
            return SerializeHelper.Deserialize<NewBoardModel>(JSON, null);
        }
    }
}
