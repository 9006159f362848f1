/*
 * Base web part that holds the source settings for a bulk download as per-user personalized
 * strings. Each getter except SourceSiteUrl maps null to string.Empty, and ActualSourceSiteUrl
 * falls back to the current web's URL when no site URL is set. List, view and folder ids are kept
 * as strings, so consumers must parse them themselves.
 */
using System;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;


namespace Prirador.SharePoint.FileDownloader.UI.WebControls.WebParts
{
    public class BulkBaseWebPart : LicensePartBase
    {
        private string sourceFolderId = string.Empty;
        private string sourceFolderUrl = string.Empty;

        /// <summary>
        /// Personalizable with Storage.Personal keeps each user's own value, and
        /// WebBrowsable(false) keeps the property out of the browsable property editor; the other
        /// settings use the same attributes.
        /// </summary>
        [Personalizable(true), WebBrowsable(false)]
        [WebPartStorage(Storage.Personal)]
        public string SourceFolderId
        {
            get
            {
                if (!string.IsNullOrEmpty(sourceFolderId))
                    return sourceFolderId;
                return string.Empty;
            }
            set { sourceFolderId = value; }
        }

        [Personalizable(true), WebBrowsable(false)]
        [WebPartStorage(Storage.Personal)]
        public string SourceFolderUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(sourceFolderUrl))
                    return sourceFolderUrl;
                return string.Empty;
            }
            set { sourceFolderUrl = value; }
        }

        private string sourceSiteUrl;
        [Personalizable(true), WebBrowsable(false)]
        [WebPartStorage(Storage.Personal)]
        public string SourceSiteUrl
        {
            // Returned as stored, so it can be null; ActualSourceSiteUrl supplies a fallback.
            get { return sourceSiteUrl; }
            set { sourceSiteUrl = value; }
        }
        
        public string ActualSourceSiteUrl
        {
            get
            {
                if (!String.IsNullOrEmpty(this.SourceSiteUrl))
                    return this.SourceSiteUrl;
                // SPContext.Current exists only within a SharePoint request, so this fallback
                // needs one.
                return SPContext.Current.Web.Url;
            }
        }

        private string sourceListId;
        [Personalizable(true), WebBrowsable(false)]
        [WebPartStorage(Storage.Personal)]
        public string SourceListId
        {
            get
            {
                if (!string.IsNullOrEmpty(sourceListId))
                    return sourceListId;
                return string.Empty;
            }
            set { sourceListId = value; }
        }

        private string sourceViewId;
        [Personalizable(true), WebBrowsable(false)]
        [WebPartStorage(Storage.Personal)]
        public string SourceViewId
        {
            get
            {
                if (!string.IsNullOrEmpty(sourceViewId))
                    return sourceViewId;
                return string.Empty;
            }
            set { sourceViewId = value; }
        }

        
        private string sourceViewName;
        [Personalizable(true), WebBrowsable(false)]
        [WebPartStorage(Storage.Personal)]
        public string SourceViewName
        {
            get
            {
                if (!string.IsNullOrEmpty(sourceViewName))
                    return sourceViewName;
                return string.Empty;
            }
            set { sourceViewName = value; }
        }
        
        private string redirectUrl;
        [Personalizable(true), WebBrowsable(false)]
        [WebPartStorage(Storage.Personal)]
        public string RedirectUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(redirectUrl))
                    return redirectUrl;
                return string.Empty;
            }
            set { redirectUrl = value; }
        }

        /// <summary>
        /// Always true in this class; derived classes may override it.
        /// </summary>
        public virtual bool ShowOnlyLibrariesInEditToolPart
        {
            get { return true; }
        }

        /// <summary>
        /// Empty in this class; derived classes can override it to render their own content.
        /// </summary>
        internal virtual void RenderContents()
        {
        }
    }
}
