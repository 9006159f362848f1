/*
 * Holds the name, URL, numeric id and unique id of one list item and turns them into a single JSON
 * object fragment, or into an empty string when any of the four values is null or empty.
 */
using System.Web;

namespace Prirador.SharePoint.FileDeleter.AdvancedFilter.Service
{
    internal class ItemJsonEntry
    {
        private string nameFile;
        private string urlItem;
        private string itemId;
        private string itemUniqueId;

        public ItemJsonEntry(string name, string url, string id, string uniqueId)
        {
            nameFile = name;
            urlItem = url;
            itemId = id;
            itemUniqueId = uniqueId;
        }

        public string BuildJson()
        {
            // An invalid entry yields an empty string, so it adds nothing when entries are
            // concatenated.
            if (!IsValidate())
            {
                return string.Empty;
            }

            // Values are escaped for JSON, and the trailing comma lets callers
            // concatenate entries directly.
            return string.Format("{{\"name\":\"{0}\",\"urlItem\":\"{1}\",\"itemId\":\"{2}\",\"uniqueId\":\"{3}\"}},", HttpUtility.JavaScriptStringEncode(nameFile), HttpUtility.JavaScriptStringEncode(urlItem), HttpUtility.JavaScriptStringEncode(itemId), HttpUtility.JavaScriptStringEncode(itemUniqueId));
        }

        /// <summary>
        /// All four values are required. A single missing one drops the whole entry rather than
        /// emitting partial JSON.
        /// </summary>
        private bool IsValidate()
        {
            if (string.IsNullOrEmpty(nameFile) || string.IsNullOrEmpty(urlItem) || string.IsNullOrEmpty(itemUniqueId) || string.IsNullOrEmpty(itemId))
            {
                return false;
            }

            return true;
        }
    }
}
