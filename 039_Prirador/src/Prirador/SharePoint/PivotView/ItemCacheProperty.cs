using System;
using Prirador.SharePoint.PivotView.Helpers;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.PivotView
{
    /// <summary>
    /// One cache-refresh record for a single web part, identified by the pair of web part page url
    /// and web part id. It is a plain holder with no checks, so the caller must keep enabled state,
    /// run times, status and folder name consistent.
    /// </summary>
    public class ItemCacheProperty
    {
        /// <summary>
        /// Web Part Page Url which contains Pivot Viewer Web Part.
        /// </summary>
        /// 
        private string _webPartPageUrl;

        /// <summary>
        /// Web Part Id of Pivot Viewer Web Part. 
        /// </summary>
        private string _webPartId;

        /// <summary>
        /// Timer properties for specific WebPart Id and WebPart Page Url
        /// </summary>
        private TimerSettings _timerProperty;

        /// <summary>
        /// Flag indicating if cache is enabled for specific WebPart Id and WebPart Page Url
        /// </summary>
        private bool _enabled;

        /// <summary>
        /// Next Runtime for specific WebPart Id and WebPart Page Url (must also be enabled)
        /// </summary>
        private DateTime _nextRuntime;

        /// <summary>
        /// Last Runtime Cache timer job executed
        /// </summary>
        private DateTime _lastRuntime;

        /// <summary>
        /// Last Resolved status. (TimerJob status - if TimerDownload is enabled for PivotViewer Webpart.
        /// </summary>
        private string _lastResolved;

        /// <summary>
        /// Name of folder containing data and images for specific WebPart Id and WebPart Page Url. (Which will be collected)
        /// </summary>
        private string _cacheFolderName;

        /// <summary>
        /// Flag indicating if cache for Particular WebPart on specific Page is collected.
        /// </summary>
        private CacheListItemStatus _collectionCacheStatus;

        public string WebPartPageUrl
        {
            get
            {
                return _webPartPageUrl;
            }
            set
            {
                _webPartPageUrl = value;
            }
        }
        public string WebPartId
        {
            get
            {
                return _webPartId;
            }
            set
            {
                _webPartId = value;
            }
        }
        public TimerSettings TimerProperty
        {
            get
            {
                return _timerProperty;
            }
            set
            {
                _timerProperty = value;
            }
        }
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }
        public DateTime NextRuntime
        {
            get
            {
                return _nextRuntime;
            }
            set
            {
                _nextRuntime = value;
            }
        }
        public DateTime LastRuntime
        {
            get
            {
                return _lastRuntime;
            }
            set
            {
                _lastRuntime = value;
            }
        }
        public string LastResolved
        {
            get
            {
                return _lastResolved;
            }
            set
            {
                _lastResolved = value;
            }
        }
        public string CacheFolderName
        {
            get
            {
                return _cacheFolderName;
            }
            set
            {
                _cacheFolderName = value;
            }
        }
        public CacheListItemStatus CollectionCacheStatus
        {
            get
            {
                return _collectionCacheStatus;
            }
            set
            {
                _collectionCacheStatus = value;
            }
        }
        /// <summary>
        /// Gets title of Webpart on specific Webpart Page
        /// </summary>
        public string WebPartDisplayTitle
        {
            // Both identifiers are checked before SharePoint is touched. A missing one therefore
            // raises an exception, never the null used for lookup failures.
            get
            {
                // If WebPart Page Url is not set, throw exception
                if (string.IsNullOrEmpty(WebPartPageUrl))
                {
                    throw (new Exception("Web Part Page Url is not set."));
                }

                // If WebPart Id is not set, throw exception
                if (string.IsNullOrEmpty(WebPartId))
                {
                    throw (new Exception("Web Part Id is not set."));
                }

                // Any failure from here yields null instead of an exception. That includes there
                // being no current SharePoint context, or an id that is not on the page. The
                // manager is opened in user scope, so the title is the one the current user sees.
                // The using block disposes the manager even when returning early.
                try
                {
                    using (SPLimitedWebPartManager mgr = SPContext.Current.Web.GetLimitedWebPartManager(WebPartPageUrl, PersonalizationScope.User))
                    {
                        return mgr.WebParts[WebPartId].DisplayTitle;
                    }
                }
                catch (Exception)
                {
                    return null; // Not possible to fetch title.
                }
            }
        }

        /// <summary>
        /// No argument is validated here. An empty url or id only fails later, when
        /// WebPartDisplayTitle is read. The cacheFolderName parameter comes last, after the status,
        /// unlike the field order, so positional callers must match it.
        /// </summary>
        public ItemCacheProperty(string wpPageUrl, string wpId, TimerSettings ts,
            bool enabled, DateTime nextRuntime, DateTime lastRuntime, string lastResolved, CacheListItemStatus collectionCacheStatus, string cacheFolderName)
        {

            WebPartId = wpId;
            WebPartPageUrl = wpPageUrl;
            TimerProperty = ts;
            Enabled = enabled;
            NextRuntime = nextRuntime;
            LastRuntime = lastRuntime;
            LastResolved = lastResolved;
            CollectionCacheStatus = collectionCacheStatus;
            CacheFolderName = cacheFolderName;
        }
    }
}
