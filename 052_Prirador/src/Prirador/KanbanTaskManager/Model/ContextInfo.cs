/*
 * Packs the current SharePoint user and a list slot into JSON under the keys currentUser and
 * currentList.
 */
using Microsoft.SharePoint;
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Model
{
    [DataContract]
    public class ContextInfo
    {
        [DataMember(Name = "currentUser")]
        public UserData CurrentUser { get; set; }

        [DataMember(Name = "currentList")]
        public ListData CurrentList { get; set; }

        public ContextInfo()
        {
            // This needs a live SharePoint request, because SPContext.Current is null outside one.
            // CurrentList is not set here and stays null until a caller assigns it.
            CurrentUser = new UserData(SPContext.Current.Web.CurrentUser, string.Empty, SPContext.Current.Web);
        }

        internal string ToJson()
        {
            return SerializeHelper.Serialize(this, null);
        }
    }
}
