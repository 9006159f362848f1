/*
 * Holds one SharePoint list's site URL, list name, item ids, message strings and SPFile objects,
 * all as plain get/set properties with no validation.
 */
using System.Collections.Generic;

using Microsoft.SharePoint;



namespace Prirador.SharePoint.AlertSendJob
{
    internal class ListAlertsDescriptor
    {
        string webUrl;
        string listName;
        List<int> itemIds;
        List<string> messages;
        List<SPFile> files;

        internal string WebUrl
        {
            get { return webUrl; }
            set { webUrl = value; }
        }

        internal string ListName
        {
            get { return listName; }
            set { listName = value; }
        }

        internal List<int> ItemIds
        {
            get { return itemIds; }
            set { itemIds = value; }
        }

        internal List<string> Messages
        {
            get { return messages; }
            set { messages = value; }
        }

        internal List<SPFile> Files
        {
            get { return files; }
            set { files = value; }
        }

        /// <summary>
        /// Leaves every field null until the properties are set.
        /// </summary>
        internal ListAlertsDescriptor() { }

        /// <summary>
        /// Keeps the passed lists by reference, not as copies; Files is not assigned here and stays
        /// null until set.
        /// </summary>
        internal ListAlertsDescriptor(string url, string name, List<int> ids, List<string> messageList)
        {
            WebUrl = url;
            ListName = name;
            ItemIds = ids;
            Messages = messageList;
            
        }
    }
}
