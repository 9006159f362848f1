/*
 * Code-behind for the page that hosts the file downloader control. OnInit checks the license, then
 * either sets the title or empties the content. When licensed, OnLoad reads the stored
 * configuration for the list named in the query string. It builds a JSConfig from that
 * configuration plus the view, folder, first row and selected items in the query, and passes it to
 * a dynamically loaded FileDownloadControl.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.FileDownloader.ControlTemplates;
using Prirador.SharePoint.FileDownloader.Configuration;
using Prirador.SharePoint.FileDownloader.Helpers;
using Prirador.SharePoint.FileDownloader.Model;
using List = Microsoft.SharePoint.SPList;

namespace Prirador.SharePoint.FileDownloader.Pages
{
    public class FileDownload : LayoutsPageBase
    {
        #region CONSTANTS, FIELDS, PROPERTIES

        const string FILE_DOWNLOAD_CONTROL = "/_controltemplates/15/Prirador.SharePoint.FileDownloader/FileDownloadControl.ascx";
        /// <summary>
        /// Set in OnInit and read in OnLoad; when false, OnLoad does nothing.
        /// </summary>
        bool licensed;

        /// <summary>
        /// The List parameter may arrive wrapped in braces, which are stripped; the property is
        /// null when the parameter is absent or empty, and is read from Request again on every
        /// access.
        /// </summary>
        string ID { get { string s = null; GetParam("List", p => s = p.Trim(new[] { '{', '}' })); return s; } }

        string ViewID { get { string s = null; GetParam("View", p => s = p.Trim(new[] { '{', '}' })); return s; } }

        string Folder
        {
            get
            {
                var folder = string.Empty;
                // Pulls the RootFolder value out of the Source URL by skipping the 11 characters
                // of "RootFolder=" and stopping at the next & or ?. For
                // "/x/AllItems.aspx?RootFolder=%2Fx%2FDocs&View=1" this gives "%2Fx%2FDocs", which
                // OnLoad decodes to "/x/Docs".
                GetParam("Source", s =>
                {
                    var prefix = s.IndexOf("RootFolder=");
                    if (prefix != -1)
                    {
                        folder = s.Substring(prefix + 11);
                        int endIndex = folder.IndexOfAny(new[] { '&', '?' });
                        if (endIndex != -1)
                            folder = folder.Substring(0, endIndex);
                    }
                });
                return folder;
            }
        }

        string FirstRow { get { string s = null; GetParam("FirstRow", p => s = p.Trim()); return s; } }

        List<int> Items
        {
            // Splits a comma list of item IDs and drops empty or non-numeric entries: "3,,5,a"
            // gives [3, 5], and a missing parameter gives an empty list.
            get { var s = new List<int>(); GetParam("items", p => p.Trim().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList() .ForEach(str => { int i; if (int.TryParse(str, out i)) s.Add(i); })); return s; }
        }

        #endregion

        #region PageLoad, Init, etc

        protected PlaceHolder phLicense;
        protected PlaceHolder phContent;
        protected Literal ltPageTitle;
        protected Literal ltPageTitleInTitleArea;

        /// <summary>
        /// Calls the callback only for a non-empty value, so each property keeps its default when
        /// the parameter is missing.
        /// </summary>
        void GetParam(string paramName, Action<string> onParamFound)
        {
            var reqParam = Request.QueryString[paramName];
            if (!string.IsNullOrEmpty(reqParam))
                onParamFound(reqParam);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            var cc = new VLicense();
            licensed = cc.CheckLicense(phLicense);
            if (!licensed)
            {
                // An unlicensed request without a List parameter throws. With one, the content is
                // cleared and the title setup is skipped.
                if (string.IsNullOrEmpty(ID))
                    throw new ArgumentNullException("listid");

                phContent.Controls.Clear();
                return;
            }
            Page_Title_Ini();

        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (!licensed)
                return;
            SPSite site = SPContext.Current.Site;
            SPWeb web = SPContext.Current.Web;
            using (Configuration.Configuration _configurationStorage = new Configuration.Configuration(ID, site, web.ID.ToString()))
            {
                ConfigItem _webPartConfig = _configurationStorage.Get() ?? new ConfigItem();
                // new Guid(ID) requires the List parameter to hold a GUID string.
                List list = web.Lists[new Guid(ID)];
                bool isList = list.BaseType != Microsoft.SharePoint.SPBaseType.DocumentLibrary;

                JSConfig config = new JSConfig(web.Site.Url, web.Url, ID, isList, _webPartConfig);
                config.RelativeUrl = web.ServerRelativeUrl;
                // ListView is set only when the configured view ID equals one of these two fixed
                // strings. It takes the View parameter if present, otherwise the list's default
                // view; any other configured view leaves ListView null.
                if (config.ViewID.Equals("00000000-0000-0000-0000-000000000000")
                    || config.ViewID.Equals("caf8f1d8-14a3-40c7-913a-4e429ec196a7"))
                    config.ListView = string.IsNullOrEmpty(ViewID) ? list.DefaultView.ID.ToString() : ViewID;
                config.Folder = HttpUtility.UrlDecode(Folder);
                config.FirstRow = FirstRow;
                config.SelectedItems = Items;

                // The loaded control receives Config before it is added to the placeholder, so the
                // configuration is in place when the control joins the page lifecycle.
                FileDownloadControl filedownloadControl = Page.LoadControl(FILE_DOWNLOAD_CONTROL) as FileDownloadControl;
                filedownloadControl.Config = config;
                phContent.Controls.Add(filedownloadControl);

            }
        }
        void Page_Title_Ini()
        {
            var pageTitle = string.Format("{0} - {1}", "PageTitleInTitleArea_FileDownloader".GetLocalizedString(), SourceHelper.Version);
            ltPageTitle.Text = ltPageTitleInTitleArea.Text = pageTitle;
        }
        #endregion
    }
}
