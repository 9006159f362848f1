/*
 * Client-facing form of a web part's data source set. GetClientDataSources fills it from
 * FeedDataSources, and the client sends it back so the server can find the web part again, using
 * StorageId, WebId, AsmxPath and PageUrl together.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Collections;

namespace Prirador.SharePoint.SocialAggregator.Dto
{
    /// <summary>
    /// This will be sent to the client
    /// </summary>
    [Serializable()]
    public class ClientFeedDataSources
    {
        private string _ClientId = string.Empty;
        public string ClientId
        {
            get { return _ClientId; }
            set { _ClientId = value; }
        }
        private Guid _StorageId = Guid.Empty;

        public Guid StorageId
        {
            get { return _StorageId; }
            set { _StorageId = value; }
        }
        /// <summary>
        /// GetWebpart returns null when this is empty, so a client object without a WebId always
        /// resolves to a fresh, empty FeedDataSources.
        /// </summary>
        private string _WebId = string.Empty;

        public string WebId
        {
            get { return _WebId; }
            set { _WebId = value; }
        }
        
        private string _AsmxPath = string.Empty;        
        public string AsmxPath
        {
            get { return _AsmxPath; }
            set { _AsmxPath = value; }
        }
        private string _PageUrl = string.Empty;        
        public string PageUrl
        {
            get { return _PageUrl; }
            set { _PageUrl = value; }
        }
        public int DisplayMax { get; set; }
        public int MessageLengthMax { get; set; }

        public string UserName { get; set; }
        /// <summary>
        /// GetClientDataSources never copies the password into this field, so it stays null on the
        /// objects it builds.
        /// </summary>
        public string UserPass { get; set; }
        public string UserDomain { get; set; }
        public string DisplayMode { get; set; }

        public IList<ClientFeedDataSource> DataSource { get; set; }
    }
}
