/*
 * Records one web part by ID, page URL and web URL, serialized through DataContract under the
 * member names pageURL, webURL and ID; WebPartLocator stores lists of these for each event
 * receiver.
 */
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Helpers
{
    [DataContract]
    public class WebPartInfo
    {
        private string _PageURL;

        [DataMember(Name = "pageURL")]
        public string PageURL
        {
            get { return _PageURL; }
            set { _PageURL = value; }
        }

        private string _WebURL;

        [DataMember(Name = "webURL")]
        public string WebURL
        {
            get { return _WebURL; }
            set { _WebURL = value; }
        }

        private string _ID;

        [DataMember(Name = "ID")]
        public string ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        /// <summary>
        /// Rejects a null or empty ID or page URL; webURL is stored unchecked and may be null.
        /// </summary>
        public WebPartInfo(string webPartID, string pageURL, string webURL)
        {
            Guard.ThrowIfNullOrEmpty(webPartID, "WebPartID");
            Guard.ThrowIfNullOrEmpty(pageURL, "PageURL");

            ID = webPartID;
            PageURL = pageURL;
            WebURL = webURL;
        }
    }
}
