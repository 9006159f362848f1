/*
 * Creates a short URL for a target given in the query string. The target is either a page URL
 * (PriradorUrl) or a list item named by List and ItemId, and the user can change both the target
 * and the short name. On the first request the page refuses to work until a default short URL is
 * configured. It then checks the license, generates a random short name and saves it straight
 * away. RecordId lives in ViewState, so the first request and later OK clicks share one record
 * identifier. Each request creates, uses and disposes its own UrlShortenerWithPrivileges.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.UrlShortener.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Prirador.UrlShortener.Helpers;
using System.Web;

namespace Prirador.UrlShortener.Pages
{
    public partial class GenerateUrlPage : LicensePageBase
    {
        /// <summary>
        /// Target URL to shorten, read from the PriradorUrl query value. A server-relative value is
        /// made into a full URL of the current site collection. An absolute one keeps its path but takes the host of
        /// the current site collection. The result is lowercased.
        /// </summary>
        private string SourceUrl
        {
            get
            {
                // PriradorUrl must be present; a missing value throws here.
                var url = Request.QueryString["PriradorUrl"].ToString();
                // A server-relative value such as "/sites/a/p.aspx" is expanded by MakeFullUrl
                // against the current site collection.
                if (url.StartsWith("/"))
                {
                    var relativeurl = Request.QueryString["PriradorUrl"].ToString();
                    url = SPContext.Current.Site.MakeFullUrl(relativeurl);
                }
                else
                {
                    var current = Request.Url;
                    var absoluteUrl =  current.Query;
                    if (absoluteUrl.StartsWith("?PriradorUrl="))
                    {
                        absoluteUrl = absoluteUrl.Substring("?PriradorUrl=".Length);
                    }
                    if (absoluteUrl.EndsWith("&IsDlg=1"))
                    {
                        absoluteUrl = absoluteUrl.Substring(0, absoluteUrl.Length - "&IsDlg=1".Length);
                    }
                    var builder = new UriBuilder(new Uri(absoluteUrl))
                    {
                        Host = new Uri(CurrentSiteUrl).Host
                    };
                    url = builder.Uri.ToString();
                }
                return url.ToLower();
            }
        }

        private Guid ListId
        {
            // An absent or empty List value yields Guid.Empty. A malformed one makes the Guid
            // constructor throw.
            get
            {
                var result = Guid.Empty;
                var listId = Request.QueryString["List"];
                if (!string.IsNullOrEmpty(listId))
                {
                    result = new Guid(listId);
                }
                return result;
            }
        }

        private SPUrlZone CurrentZone
        {
            get { return SPContext.Current.Site.Zone; }
        }

        private int ItemId
        {
            // A missing or non-numeric ItemId gives 0, because TryParse sets the out value to 0 on
            // failure.
            get
            {
                var result = 0;
                int.TryParse(Request.QueryString["ItemId"], out result);
                return result;
            }
        }

        private bool IsForItem
        {
            // Any non-empty List value puts the page in list-item mode, whatever ItemId holds.
            get
            {
                return !ListId.Equals(Guid.Empty);
            }
        }

        /// <summary>
        /// Set by btnOk_Click on invalid input. MakeControls then generates and saves nothing, and
        /// the earlier values stay on screen.
        /// </summary>
        protected bool ErrorOccurred { get; set; }

        protected string RecordId
        {
            // The first read stores a new GUID in ViewState and reads itself again to return it.
            // Later reads, postbacks included, return the stored value.
            get
            {
                var result = string.Empty;
                if (ViewState["RecordId"] != null)
                {
                    result = ViewState["RecordId"].ToString();
                }
                else
                {
                    ViewState["RecordId"] = Guid.NewGuid().ToString();
                    result = RecordId;
                }
                return result;
            }
        }

        protected string CurrentSiteUrl
        {
            get { return SPContext.Current.Site.Url; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            AddSubscriptions();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // All setup happens on the first request only; postbacks go through btnOk_Click.
            if (!IsPostBack)
            {
                var containsDefaultShortUrl = ConfigManager.ContainsDefaultShortUrl();
                if (!containsDefaultShortUrl)
                {
                    phContent.Controls.Clear();
                    var zone = SPContext.Current.Site.Zone;
                    // The link targets the settings page under Central Administration in the
                    // current site's zone, with the web application URL URL-encoded into the App
                    // query value.
                    var adminUrl = SPAdministrationWebApplication.Local.GetResponseUri(zone).AbsoluteUri + "_admin/Prirador.UrlShortener/PriradorUrlShortenerSettings.aspx";
                    var appUrl = SPContext.Current.Site.WebApplication.GetResponseUri(zone).AbsoluteUri;
                    var message = "In order to use this application the systems administrator will need to configure in the <a href = '" + adminUrl + "?App=" + HttpUtility.UrlEncode(appUrl) + "'>Prirador Url Shortener Settings</a> in the Sharepoint Central Adminstration website";
                    var newLiteral = new LiteralControl();
                    newLiteral.Text = string.Format("<div><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'></td><td style='padding:0px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", message);
                    phContent.Controls.Add(newLiteral);
                }
                else
                {
                    var licensed = CheckLicense(phLicense);
                    if (licensed)
                    {
                        UrlShortenerWithPrivileges shortener;
                        if (IsForItem)
                        {
                            // The forms list is bound first, so its first entry, the display form
                            // link, is the selected value used as the target.
                            BindFormsList();
                            shortener = new UrlShortenerWithPrivileges(ddlForms.SelectedValue, RecordId, CurrentZone);
                        }
                        else
                        {
                            shortener = new UrlShortenerWithPrivileges(SourceUrl, RecordId, CurrentZone);
                        }
                        MakeControls(shortener);
                        // The shortener owns a UrlStore, so it is disposed as soon as the controls
                        // are filled.
                        shortener.Dispose();
                    }
                    else
                    {
                        phContent.Controls.Clear();
                    }
                }
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Data binding runs on every request, after OnLoad and the click handlers have set
            // ErrorOccurred and the control values.
            Page.DataBind();
        }

        private void MakeControls(UrlShortenerWithPrivileges shortener)
        {
            // GetShortUrl with no name generates a random name only when none is set. A custom
            // name set in btnOk_Click is therefore kept.
            if (!ErrorOccurred)
            {
                lblShortUrl.Text = shortener.GetShortUrl();
                hlLongUrl.Text = CurrentSiteUrl + shortener.RelativeLongUrl;
                hlLongUrl.NavigateUrl = CurrentSiteUrl + shortener.RelativeLongUrl;
                hlLongUrl.Target = "_blank";
                if (!IsForItem)
                {
                    formsPanel.Visible = false;
                    txbLongUrl.Text = CurrentSiteUrl + shortener.RelativeLongUrl;
                }
                else
                {
                    // In item mode the long URL box shows the selected form URL rather than the
                    // site URL plus relative path.
                    txbLongUrl.Text = ddlForms.SelectedValue;
                }
                txbShortUrl.Text = shortener.ShortName;
                // Saving here stores the mapping on the first request already, before the user
                // presses OK.
                shortener.Save();
            }
        }

        private void BindFormsList()
        {
            ddlForms.Items.Clear();
            var web = SPContext.Current.Web;
            var list = web.Lists.GetList(ListId, false);
            SPListItem item = null;
            try
            {
                // The item is looked up in Items first. If that throws, it is looked up among the
                // list's folders.
                item = list.Items.GetItemById(ItemId);
            }
            catch
            {
                item = list.Folders.GetItemById(ItemId);
            }
            var urlBase = web.Url.TrimEnd('/') + "/{0}" + "?ID=" + item.ID;
            // A null File means a plain list item, which gets display and edit form links. A
            // document gets the display form and a direct link to the file.
            if (item.File == null)
            {

                ddlForms.Items.Add(new ListItem("Link to the Display Form", string.Format(urlBase, list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url)));
                ddlForms.Items.Add(new ListItem("Link to the Edit Form", string.Format(urlBase, list.Forms[PAGETYPE.PAGE_EDITFORM].Url)));
            }
            else
            {
                ddlForms.Items.Add(new ListItem("Link to the Display Form", string.Format(urlBase, list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url)));
                ddlForms.Items.Add(new ListItem("Link to the document", web.Url.TrimEnd('/') + "/" + item.Url));
            }
        }

        void btnOk_Click(object sender, EventArgs e)
        {
            var source = txbLongUrl.Text;
            // An invalid long URL stops here, before any shortener is created.
            if (!Validation.IsValidUrl(source))
            {
                lblErrorUrl.Visible = true;
                ErrorOccurred = true;
                return;
            }
            var shortener = new UrlShortenerWithPrivileges(source, RecordId, CurrentZone);
            // The typed name is cleaned first. An empty result leaves MakeControls to generate a
            // random name.
            var shortName = Validation.ClearInputText(txbShortUrl.Text);
            if (!string.IsNullOrEmpty(shortName))
            {
                var showError = false;
                if (!Validation.IsValidShortName(shortName))
                {
                    showError = true;
                }
                else
                {
                    // An empty result means another record already holds the name. An available
                    // name is now set on the shortener and saved by MakeControls.
                    var shortUrl = shortener.GetShortUrl(shortName);
                    if (string.IsNullOrEmpty(shortUrl))
                    {
                        showError = true;
                    }
                }
                if (showError)
                {
                    lblExisting.Visible = true;
                    ErrorOccurred = true;
                }
            }
            MakeControls(shortener);
            shortener.Dispose();
        }

        void AddSubscriptions()
        {
            btnOk.Click += new EventHandler(btnOk_Click);
        }
    }
}
