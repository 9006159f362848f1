/*
 * Hosts the bulk downloader control on a layouts page and, on the first request only, hands it the
 * source URL, list and view ids, folder id, redirect URL and the unique ids of the chosen items.
 * The folder comes from a RootFolder= value inside the Source URL, or else the list's root folder.
 * SourceFolderUrl and SelectedFolder cache that lookup for the rest of the request.
 * GetFolderBreadcrumbsHtml walks up from that folder to build linked HTML breadcrumbs.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Prirador.Helpers;

namespace Prirador.SharePoint.FileDownloader
{
	/// <summary>
	/// The filedownloader page contains the bulk download control and passes the
	/// source site url, list id, and item id's, redirect url to it.
	/// </summary>
	public class FileDownloader : LicensePageBase
	{
		#region Constructors
		#endregion

		#region Override Properties
		#endregion

		#region Override Methods
		#endregion

		#region Event Handlers
		#region QueryString Properties

        protected BulkDownloaderControl bulkDownloaderControl;

		protected Guid SourceListId
		    {
			    get
			    {
				    string sourceList = Request["list"];
				    if (string.IsNullOrEmpty(sourceList))
				    {
					    return Guid.Empty;
				    }
				    return new Guid(sourceList);
			    }
	    }

		protected string SourceSiteUrl
		{
			get
			{
				return Request["Source"];
			}
		}

		protected Guid SourceListViewId
		{
			get
			{
				string viewId = Request["listView"];
				if (string.IsNullOrEmpty(viewId))
				{
					return Guid.Empty;
				}
				return new Guid(viewId);
			}
		}
		#endregion

		#region Properties

		/// <summary>
		/// Cached for the request and looked up in SPContext.Current.Web, not in the web at
		/// SourceSiteUrl. A missing or unknown list id makes the lookup fail.
		/// </summary>
		private SPList _sourceList;
		private SPList SourceList
		{
			get
			{
				if (_sourceList == null)
				{
					SPWeb web = SPContext.Current.Web;
					_sourceList = web.Lists[SourceListId];
				}
				return _sourceList;
			}
		}

		private string _sourceFolderUrl;
		private string SourceFolderUrl
		{
			get
			{
				if (_sourceFolderUrl == null)
				{
					SPFolder sourceFolder = SourceList.RootFolder;
					// Example: a Source of
					// ".../Forms/AllItems.aspx?RootFolder=/Docs/Reports&View=x" yields
					// "/Docs/Reports". The value runs up to the next "&" or "?", or to the end of
					// the URL. The search for "RootFolder=" is case-sensitive.
					int folderIndicatorIndex = SourceSiteUrl.IndexOf("RootFolder=");
					if (folderIndicatorIndex != -1)
					{
						var folderPath = SourceSiteUrl.Substring(folderIndicatorIndex + "RootFolder=".Length);
						int posEnd = folderPath.IndexOfAny(new[] { '&', '?' });

						if (posEnd != -1)
							folderPath = folderPath.Substring(0, posEnd);

						sourceFolder = SPContext.Current.Web.GetFolder(folderPath);
					}
					// Folder.Url is relative to its web, so the current web's URL is prefixed to
					// make an absolute folder URL.
					_sourceFolderUrl = SPContext.Current.Web.Url
						+ "/" + sourceFolder.Url;
				}
				return _sourceFolderUrl;
			}
		}

		private SPFolder _selectedFolder;
		private SPFolder SelectedFolder
		{
			get
			{
				if (_selectedFolder == null)
				{
					SPWeb web = SPContext.Current.Web;
					_selectedFolder = web.GetFolder(SourceFolderUrl);
				}
				return _selectedFolder;
			}
		}

		#endregion
		#region Control Events

       

		/// <summary>
		/// Runs only when the page is not a postback, so the control's inputs are set once and are
		/// not reassigned on later requests.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			if (!IsPostBack)
			{
				this.bulkDownloaderControl.SourceSiteUrl = this.SourceSiteUrl;
				this.bulkDownloaderControl.SourceListId = this.SourceListId;
				this.bulkDownloaderControl.SourceListViewId = this.SourceListViewId;
				this.bulkDownloaderControl.SourceFolderId = this.SelectedFolder.UniqueId;
                this.bulkDownloaderControl.RedirectUrl = this.RedirectUrl;
                this.bulkDownloaderControl.IsDataBound = false;
				List<Guid> selectedItems = new List<Guid>();
				using (SPSite site = new SPSite(this.SourceSiteUrl))
				{
					using (SPWeb web = site.OpenWeb())
					{
						SPList sourceList = web.Lists[SourceListId];
                        // Each numeric item id from the query string is converted to the item's
                        // UniqueId; an id missing from the list makes GetItemById throw.
                        foreach (int itemId in SharePointUtilities.ParseIdList(Request["items"]))
                        {
                            selectedItems.Add(sourceList.GetItemById(itemId).UniqueId);
                        }
                    }
                }
                this.bulkDownloaderControl.SelectedItems = selectedItems;
				this.bulkDownloaderControl.IsDialogMode = this.IsDialogMode;
			}
		}
		#endregion
        #endregion

        #region Private Methods

        /// <summary>
        /// Reads the same Source parameter as SourceSiteUrl.
        /// </summary>
        public string RedirectUrl
        {
            get
            {
                return Request["Source"];
            }
        }
		#endregion

		/// <summary>
		/// Both link and title are HTML-encoded, and every crumb ends with a " &gt; " separator
		/// span, including the last one.
		/// </summary>
		private static void AddCrumb(List<string> items, string link, string title)
		{
			items.Add(String.Format("<span><a class=\"ms-sitemapdirectional\" href=\"{0}\">{1}</a></span><span> &gt; </span>", HttpUtility.HtmlAttributeEncode(link), HttpUtility.HtmlEncode(title)));
		}

		/// <summary>
		/// Walks up from the selected folder while it belongs to a list, skipping folders that do
		/// not exist and "Forms". The list root is still included because it belongs to the list.
		/// The web's crumb is then added and the order reversed, giving for example Web &gt; Docs
		/// &gt; Reports &gt; Q1. Any error returns an encoded message instead.
		/// </summary>
		public string GetFolderBreadcrumbsHtml()
		{
            try
            {
                SPWeb web = SPContext.Current.Web;
                SPList list = SourceList;
                SPFolder folder = SelectedFolder;
                List<string> items = new List<string>();
                while (folder.ParentListId != Guid.Empty)
                {
                    if (folder.Exists && !folder.Name.Equals("Forms"))
                    {
                        AddCrumb(items, SPContext.Current.Web.Url + "/" + folder.Url, folder.Name);
                    }

                    folder = folder.ParentFolder;
                }
                SPWeb sourceWeb = list.ParentWeb;
                AddCrumb(items, sourceWeb.Url, sourceWeb.Title);
                items.Reverse();
                return String.Join(Environment.NewLine, items.ToArray());
            }
            catch (Exception e)
            {
                return String.Format("Source Folder Url: {0}<br/>Error:{1}", HttpUtility.HtmlEncode(SourceFolderUrl), HttpUtility.HtmlEncode(e.Message));
            }
		}
	}
}
