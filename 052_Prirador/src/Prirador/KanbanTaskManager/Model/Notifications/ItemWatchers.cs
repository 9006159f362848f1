/*
 * Holds the users watching one item. The list can be built from a JSON string or from a ready
 * list, and ToJson writes only the user list back out. A null or empty input to either constructor
 * yields an empty list, so a string written by ToJson can be fed back into the string constructor.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Model.Notifications
{
    [DataContract]
    [KnownType(typeof(UserData))]
    public class ItemWatchers
    {
        [DataMember(Name = "itemID")]
        public int ItemID { get; set; }

        [DataMember(Name = "users")]
        public List<UserData> Users { get; set; }

        public ItemWatchers(int watcherItemID, string usersJson)
        {
            ItemID = watcherItemID;
            if (string.IsNullOrEmpty(usersJson))
            {
                Users = new List<UserData>();
                return;
            }
            // The JSON must be an array of UserData. The ItemID is not read from it, since only
            // the users are stored.
            Users = SerializeHelper.Deserialize<List<UserData>>(usersJson, null);
        }

        public ItemWatchers(int watcherItemID, List<UserData> watchers)
        {
            ItemID = watcherItemID;
            if (watchers == null)
            {
                Users = new List<UserData>();
                return;
            }
            // The caller's list is stored as it is, not copied, so later changes to that list show
            // up here.
            Users = watchers;
        }

        internal string ToJson()
        {
            // Users can only be null if a caller set it afterwards. In that case an empty string
            // is returned, which the string constructor reads back as an empty list.
            if (Users != null)
            {
                return SerializeHelper.Serialize(Users, null);
            }
            return string.Empty;
        }
    }
}
