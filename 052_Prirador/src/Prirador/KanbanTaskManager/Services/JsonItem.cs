using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;
using System.Web;
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Services
{
    [DataContract]
    [KnownType(typeof(JsonFolder))]
    [KnownType(typeof(JsonItem))]
    class JsonItem : JsonObject
    {
        #region Public Property

        /// <summary>
        /// Title of the list item.
        /// </summary>
        [DataMember]
        internal string Title { get; set; }

        /// <summary>
        /// Unique id of the list item.
        /// </summary>
        [DataMember]
        internal string Id { get; set; }

        /// <summary>
        /// Type name of the list item object.
        /// </summary>
        [DataMember]
        internal string ItemType { get; set; }

        /// <summary>
        /// Folder of the list item.
        /// </summary>
        [DataMember]
        internal JsonFolder Folder { get; set; }

        /// <summary>
        /// Id of the parent list item.
        /// </summary>
        [DataMember]
        internal string ParentItemId { get; set; }

        /// <summary>
        /// Short description of the list item.
        /// </summary>
        [DataMember]
        internal string ShortDescription { get; set; }

        /// <summary>
        /// Link users of the list item.
        /// </summary>
        [DataMember]
        internal string[] Users { get; set; }

        /// <summary>
        /// Status of the list item.
        /// </summary>
        [DataMember]
        internal string Status { get; set; }

        /// <summary>
        /// Custom edit link of the list item.
        /// </summary>
        [DataMember]
        internal string EditUrl { get; set; }

        /// <summary>
        /// REST endpoint url of list item.
        /// </summary>
        [DataMember]
        internal string RestUrl { get; set; }

        /// <summary>
        /// Update URL of list item.
        /// </summary>
        [DataMember]
        internal string UpdateUrl { get; set; }

        #endregion

        #region Method

        /// <summary>
        /// Initial the class.
        /// </summary>
        internal JsonItem(SPListItem listItem, RequestParameter parameter)
        {
            // Title is the field's display text, not the raw stored value, so lookups and choices
            // appear as the user sees them.
            Title = GetColumnValue(listItem[parameter.TitleFieldId], listItem.Fields[parameter.TitleFieldId]);
            Id = listItem.UniqueId.ToString();
            ItemType = listItem.GetType().ToString();
            // Folder is filled only when the request asks for folders and the item actually sits
            // in one; otherwise it serializes as null.
            Folder = (parameter.IncludeFolder && listItem.Folder != null) ? new JsonFolder(listItem.Folder, this, parameter) : null;
            // ShortDescFieldId is Guid.Empty when the request passed the literal "null", and then
            // ShortDescription stays null.
            if (!parameter.ShortDescFieldId.Equals(Guid.Empty))
            {
                ShortDescription = GetColumnValue(listItem[parameter.ShortDescFieldId], listItem.Fields[parameter.ShortDescFieldId]);
            }
            // The value and the field are passed in the reverse order of GetColumnValue, matching
            // GetUsers' own signature.
            Users = GetUsers(listItem.Fields[parameter.UserFieldId], listItem[parameter.UserFieldId], parameter);
            // Status is the raw stored choice value; an item with no status gets an empty
            // string.
            Status = Convert.ToString(listItem[parameter.ChoicesFieldId]);
            // The edit form is addressed by the numeric item ID, while Id above holds the item's
            // GUID.
            EditUrl = listItem.ParentList.DefaultEditFormUrl + "?ID=" + listItem.ID;
            // Both links are built from the item's own web URL, so they resolve against the site
            // that holds the list.
            RestUrl = GetRESTEndpoint(parameter.QueryParameter, listItem.ID, listItem.ParentList.ParentWeb.Url);
            UpdateUrl = GetUpdateEndpoint(parameter.QueryParameter, listItem.ID, listItem.ParentList.ParentWeb.Url);
        }

        private string GetColumnValue(object field, SPField spField)
        {
            return spField.GetFieldValueAsText(field);
        }

        /// <summary>
        /// The URL deliberately ends with "&amp;value=" so the client appends the new status, e.g.
        /// ".../UpdateItem.aspx?listid=X&amp;choicesFieldId=Y&amp;itemId=7&amp;value=" plus "Done".
        /// </summary>
        private string GetUpdateEndpoint(System.Collections.Specialized.NameValueCollection parameters, int id, string currentUrl)
        {
            var result = new System.Text.StringBuilder();
            result.Append(currentUrl);
            result.Append("/_layouts/Prirador.KanbanTaskManager/services/UpdateItem.aspx");
            // Only the list and choice field are copied from the request; any other query settings
            // are dropped here.
            result.Append(string.Format("?listid={0}", parameters["listId"].ToString()));
            result.Append(string.Format("&choicesFieldId={0}", parameters["choicesFieldId"].ToString()));
            result.Append(string.Format("&itemId={0}", id));
            result.Append("&value=");
            return result.ToString();
        }

        /// <summary>
        /// The whole incoming query string is reused so the single-item call gets the same view and
        /// field settings.
        /// </summary>
        private string GetRESTEndpoint(System.Collections.Specialized.NameValueCollection parameters, int id, string currentUrl)
        {
            var result = new System.Text.StringBuilder();
            result.Append(currentUrl);
            result.Append("/_layouts/Prirador.KanbanTaskManager/services/GetItem.aspx?");
            result.Append(parameters.ToString());
            // An itemId already in the query is kept as is, so the link may point at that item
            // instead of this one.
            if (parameters["itemId"] == null)
            {
                result.Append(string.Format("&itemId={0}", id));
            }
            return result.ToString();
        }

        private string[] GetUsers(SPField spField, object field, RequestParameter parameter)
        {
            // A single empty string, not an empty array, is returned when there is no user value
            // or the field is not a user field.
            string[] result = new string[] { "" };
            if (field == null)
            {
                return result;
            }
            var userField = spField as SPFieldUser;

            if (userField == null)
            {
                return result;
            }

            var linkUsers = new List<string>();

            if (userField.AllowMultipleValues)
            {
                // Multi-user fields hold several id;#name pairs, which the collection parses
                // against the list's web.
                var users = new SPFieldUserValueCollection(parameter.ListInstance.ParentWeb, field.ToString());

                foreach (var user in users)
                {
                    // Only display names go out; user ids are not kept.
                    linkUsers.Add(user.LookupValue);
                }
            }
            else
            {
                var user = new SPFieldUserValue(parameter.ListInstance.ParentWeb, field.ToString());
                linkUsers.Add(user.LookupValue);
            }

            return linkUsers.ToArray();
        }

        #endregion
    }
}
