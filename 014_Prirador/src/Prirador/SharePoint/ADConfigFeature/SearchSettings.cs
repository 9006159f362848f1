/*
 * Carries the location of a search web part (web id, page URL and storage key) plus the service
 * path and icon paths between page and service. SearchUsersService deserializes it from JSON with
 * JavaScriptSerializer, which needs the parameterless constructor.
 */
using System;

namespace Prirador.SharePoint.ADConfigFeature
{
    [Serializable]
    public class SearchSettings
    {
        public SearchSettings()
        {

        }

        public SearchSettings(Guid webId, string pageUrl, Guid storageKey, string wsPath, string activeUserIcon, string inactiveUserIcon, string activeTVIcon, string inactiveTVIcon)
        {
            WebId = webId;
            PageUrl = pageUrl;
            StorageKey = storageKey;
            WSPath = wsPath;
            ActiveUserIcon = activeUserIcon;
            InactiveUserIcon = inactiveUserIcon;
            ActiveTVIcon = activeTVIcon;
            InactiveTVIcon = inactiveTVIcon;
        }

        public Guid WebId { get; set; }
        public string PageUrl { get; set; }
        public Guid StorageKey { get; set; }
        public string WSPath { get; set; }
        public string ActiveUserIcon { get; set; }
        public string InactiveUserIcon { get; set; }
        public string ActiveTVIcon { get; set; }
        public string InactiveTVIcon { get; set; }
    }
}
