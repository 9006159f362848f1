/*
 * Reads a watcher-update request from JSON, keyed listID, webURL, itemID and users. The request
 * names an item by list, web address and item id, and carries the user list that is to replace its
 * watchers.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Model.Notifications
{
    [DataContract]
    [KnownType(typeof(UserData))]
    public class UpdateWatchersModel
    {
        [DataMember(Name = "listID")]
        public string ListID { get; set; }

        [DataMember(Name = "webURL")]
        public string WebURL { get; set; }

        [DataMember(Name = "itemID")]
        public int ItemID { get; set; }

        [DataMember(Name = "users")]
        public List<UserData> Users { get; set; }

        /// <summary>
        /// The string is checked by Guard before SerializeHelper deserializes it. The users array
        /// relies on the KnownType of UserData to come back typed.
        /// </summary>
        internal static UpdateWatchersModel FromJson(string Json)
        {
            Guard.ThrowIfNullOrEmpty(Json, "Json");
            return SerializeHelper.Deserialize<UpdateWatchersModel>(Json, null);
        }
    }
}
