/*
 * Lets an editor switch output caching on or off for the web part being edited, and links to a
 * separate cache settings page for it. The button's CommandName always holds the action the next
 * click will perform. RefreshView reads the stored state through CacheHelper and sets up the
 * panel, button and link. The command handler then flips that state and writes it back.
 * WebPartToEditId must be set before RefreshView runs or the button is clicked, since both build
 * their CacheHelper calls and the link from it together with the current page path.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.PivotView.ToolParts
{
    using Helpers;

    public class CacheTPControl : UserControl
    {
        #region Members
        /// <summary>
        /// Command names that the button swaps between, so that one button serves both actions
        /// across postbacks.
        /// </summary>
        private const String COMMAND_ENABLE = "CommandNameEnable";
        private const String COMMAND_DISABLE = "CommandNameDisable";

        protected Panel pnlCacheSettings;
        protected Label lblCacheDescription;
        protected Label lblSettingsLinkDescr;
        protected HyperLink hlinkCacheSettings;
        protected Button btnCacheStatus;
        #endregion

        #region Properties
        /// <summary>
        /// Kept in ViewState so the id survives postbacks. The getter calls ToString on the stored
        /// value, so it has to be assigned before it is first read.
        /// </summary>
        public String WebPartToEditId
        {
            get { return ViewState["WebPartToEditId"].ToString(); }
            set { ViewState["WebPartToEditId"] = value; }
        }
        /// <summary>
        /// Path of the current request without its query string or fragment. For example, a request
        /// with "?x=1" appended to a page yields just the scheme, host and page path, so the same
        /// cache entry is found whatever query arguments the page was opened with.
        /// </summary>
        String _webPartUrl { get { return HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Path); } }
        #endregion

        #region Event methods
        
        #region Init
        /// <summary>
        /// Set control's content properties
        /// </summary>
        private void InitControlContent()
        {

        }

        private void InitControlEvents()
        {
            btnCacheStatus.Command += new CommandEventHandler(btnCacheStatus_Command);
        }

        /// <summary>
        /// Updates the panel and the button before saving the change. Enabling stores CacheHelper's
        /// default lifetime with the flag set to true. Disabling passes a null lifetime with the
        /// flag set to false. A CommandName other than the two constants does nothing.
        /// </summary>
        void btnCacheStatus_Command(object sender, CommandEventArgs e)
        {
            if (e.CommandName == COMMAND_ENABLE)
            {
                pnlCacheSettings.Visible = true;
                btnCacheStatus.CommandName = COMMAND_DISABLE;
                btnCacheStatus.Text = ResourceHelper.GetLocalizedString("tpCacheSettings_BtnCacheStatusDisable");
                
                CacheHelper.EnableCache(SPContext.Current.Web, WebPartToEditId, _webPartUrl, CacheHelper.GetDefaultLifeTime(), true);
            }
            else if (e.CommandName == COMMAND_DISABLE)
            {
                pnlCacheSettings.Visible = false;
                btnCacheStatus.CommandName = COMMAND_ENABLE;
                btnCacheStatus.Text = ResourceHelper.GetLocalizedString("tpCacheSettings_BtnCacheStatusEnable");

                CacheHelper.EnableCache(SPContext.Current.Web, WebPartToEditId, _webPartUrl, null, false);
            }
        }

        protected override void OnInit(EventArgs e)
        {
            InitControlContent();
            InitControlEvents();
        }
        #endregion
        #endregion

        #region Internal methods
        internal void RefreshView()
        {
            ConfigureCacheSettings();
        }
        #endregion

        #region Methods
        private void ConfigureCacheSettings()
        {
            // The page path is URL-encoded because it is itself a URL passed as a query value. The
            // id is inserted as is.
            hlinkCacheSettings.NavigateUrl = String.Format("{0}/_layouts/15/Prirador.SharePoint.PivotView/CacheSettings.aspx?webPartUrl={1}&webPartId={2}",
                SPContext.Current.Web.Url, HttpUtility.UrlEncode(_webPartUrl), WebPartToEditId);
            hlinkCacheSettings.Target = "_blank";

            // The same three settings are applied as in the command handler, so the UI after a
            // refresh matches the UI after a click.
            if (CacheHelper.IsCacheEnabled(SPContext.Current.Web, WebPartToEditId, _webPartUrl))
            {
                pnlCacheSettings.Visible = true;
                btnCacheStatus.Text = ResourceHelper.GetLocalizedString("tpCacheSettings_BtnCacheStatusDisable");
                btnCacheStatus.CommandName = COMMAND_DISABLE;
            }
            else
            {
                pnlCacheSettings.Visible = false;
                btnCacheStatus.Text = ResourceHelper.GetLocalizedString("tpCacheSettings_BtnCacheStatusEnable");
                btnCacheStatus.CommandName = COMMAND_ENABLE;
            }
        }
        #endregion
    }
}
