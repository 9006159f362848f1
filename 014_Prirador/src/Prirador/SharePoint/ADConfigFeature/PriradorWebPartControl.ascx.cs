/*
 * Lets authorised SharePoint users browse Active Directory users and edit their directory
 * attributes, spread over four tabs. CreateChildControls builds one input control per field
 * definition of the current fieldset. Page_Load checks group membership and, on the first request,
 * fills the user tree and list. A tree click, a client-side search pick or a list command sets
 * CurrentUser, and FillTabData copies that user's values into the controls. btnSave_Click checks
 * the values, writes them back and commits, while Cancel reloads them. State lives in view state
 * (CurrentUser, CurrentTab, IsBound) and in hidden fields that client script writes; OnPreRender
 * applies the final tab layout and registers the script control that Render needs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.Script.Serialization;
using System.Web;
using System.Drawing;

namespace Prirador.SharePoint.ADConfigFeature
{
    /// <summary>
    /// Implements IScriptControl so the page's ScriptManager takes the client component from
    /// GetScriptDescriptors and the script file from GetScriptReferences. This works only when
    /// OnPreRender has registered the control before Render registers the descriptors.
    /// </summary>
    public class WebPartControl : UserControl, IScriptControl
    {
        /// <summary>
        /// Each tab key has three uses: it is a value stored in CurrentTab, a resource key for the
        /// tab caption in FetchLocalizedText, and a case in the switches of OnPreRender and
        /// DisplayTab. Renaming one changes all three.
        /// </summary>
        private const string GeneralTab = "General";
        private const string AboutMeTab = "AboutMe";
        private const string OrganizationTab = "Organization";
        private const string ContactInformationTab = "ContactInformation";
        /// <summary>
        /// Separates the choices in a field definition's LookupValues text.
        /// CreateTabPanelsChildControl splits on it to fill a lookup drop-down, so "Red^#*-*#^Blue"
        /// gives the items Red and Blue, and empty pieces are dropped.
        /// </summary>
        private const string LookupValueDelimiter = "^#*-*#^";

        /// <summary>
        /// These controls come from the user control's markup, and their names must match the IDs
        /// there. GetScriptDescriptors passes several of their client IDs to the client script,
        /// which writes the two hidden fields.
        /// </summary>
        protected global::System.Web.UI.WebControls.DataList dlUsers;
        protected global::System.Web.UI.WebControls.TreeView tvUsers;
        protected global::System.Web.UI.WebControls.Button btnSave;
        protected global::System.Web.UI.WebControls.TextBox tbSearchString;
        protected global::System.Web.UI.WebControls.Button btnCancel;
        protected global::System.Web.UI.WebControls.Button btnCancel2;
        protected global::System.Web.UI.WebControls.Button btnSave2;
        protected global::System.Web.UI.WebControls.Panel FilterPanel;
        protected global::System.Web.UI.WebControls.LinkButton lbtnGeneral;
        protected global::System.Web.UI.WebControls.LinkButton lbtnAboutMe;
        protected global::System.Web.UI.WebControls.LinkButton lbtnContactInformation;
        protected global::System.Web.UI.WebControls.LinkButton lbtnOrganization;
        protected global::System.Web.UI.WebControls.Panel GeneralPanel;
        protected global::System.Web.UI.WebControls.Panel AboutMePanel;
        protected global::System.Web.UI.WebControls.Panel ContactInformationPanel;
        protected global::System.Web.UI.WebControls.Panel OrganizationPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl contDiv;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl tabGeneral;
        protected global::System.Web.UI.HtmlControls.HtmlTableCell tdwpContainer;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl tabAboutMe;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl tabContactInformation;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl tabOrganization;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl AboutMeSpan;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl GeneralSpan;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl ContactInformationSpan;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl OrganizationSpan;
        /// <summary>
        /// Shared message label whose ForeColor also marks its state: Gray is the idle click-a-user
        /// prompt, Red an error and Green a saved result. Several methods hide it only while it is
        /// Gray, so an error or a success text is never wiped by the prompt logic.
        /// </summary>
        protected global::System.Web.UI.WebControls.Label lbMessage;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divUsersList;
        protected global::System.Web.UI.WebControls.Image imbSearch;
        protected global::System.Web.UI.WebControls.Image imbTreeView;
        /// <summary>
        /// hfClickedUser holds the account picked from the client-side search results. hfFoundUsers
        /// holds the found accounts separated by semicolons. Both come back on postback and are
        /// read by hfClickedUser_ValueChanged, FillControlsData, btnSave_Click and the tab
        /// handlers.
        /// </summary>
        protected global::System.Web.UI.WebControls.HiddenField hfClickedUser;
        protected global::System.Web.UI.WebControls.HiddenField hfFoundUsers;
        protected global::System.Web.UI.WebControls.Button lbtnCreateUser;
        protected global::System.Web.UI.WebControls.Button lbtnCreateUser2;

        /// <summary>
        /// Settings assigned by the hosting code. These fields are not kept in view state, so they
        /// hold only what was assigned during the current request. UseDefaultProfile makes
        /// InitializeDirectorySearcher use the stored default login; otherwise it uses DomainName,
        /// AccountName and Password.
        /// </summary>
        private bool ucUseDefaultProfile;
        private string ucDomainName;
        private string ucAccountName;
        private string ucPassword;
        /// <summary>
        /// Names of the site groups whose members may edit. Page_Load grants nothing when this is
        /// null, and btnSave_Click then admits only site administrators.
        /// </summary>
        private List<string> ucSiteGroups;
        /// <summary>
        /// OU names separated by backslashes, for example Sales\East. Users and OUs are kept only
        /// when their distinguishedName contains OU=name for every part.
        /// </summary>
        private string ucOrganizationUnitPath;
        /// <summary>
        /// Fieldset whose definitions drive the tabs. BindUsers and CreateTabPanelsChildControl
        /// replace it with ADConfigResources.DefaultFieldsetName when no definitions come back.
        /// </summary>
        private string ucCurrentFieldset;
        private bool ucShowCreateUserLink;
        private string ucCCPageUrl;

        /// <summary>
        /// Pixel height OnPreRender gives the four tab caption spans: 22 when the browser name
        /// contains IE in any letter case, and 16 otherwise.
        /// </summary>
        private int IconWidth
        {
            get
            {
                if (Page.Request.Browser.Browser.ToUpper(CultureInfo.InvariantCulture).IndexOf("IE") >= 0)
                {
                    return 22;
                }
                else
                {
                    return 16;
                }
            }
        }

        /// <summary>
        /// Space subtracted from MaxULHeight to size each tab panel. With the default height of
        /// 400, panels get 276px when the browser name contains IE and 283px otherwise.
        /// </summary>
        private int MinPanelHeight
        {
            get
            {
                if (Page.Request.Browser.Browser.ToUpper(CultureInfo.InvariantCulture).IndexOf("IE") >= 0)
                {
                    return 124;
                }
                else
                {
                    return 117;
                }
            }
        }
        
        /// <summary>
        /// Fixed server-relative path of the user search web service under _vti_bin. It is returned
        /// without the site URL in front.
        /// </summary>
        public string USWebService
        {
            get
            {
                return "/_vti_bin/ADConfigFeature/SearchUsersService.asmx";
            }
        }
        #region Public properties

        public bool UseDefaultProfile
        {
            get
            {
                return ucUseDefaultProfile;
            }
            set
            {
                ucUseDefaultProfile = value;
            }
        }
        public string DomainName
        {
            get
            {
                return ucDomainName;
            }
            set
            {
                ucDomainName = value;
            }
        }
        public string AccountName
        {
            get
            {
                return ucAccountName;
            }
            set
            {
                ucAccountName = value;
            }
        }
        public string Password
        {
            get
            {
                return ucPassword;
            }
            set
            {
                ucPassword = value;
            }
        }    
        public List<string> SiteGroups
        {
            get
            {
                return ucSiteGroups;
            }
            set
            {
                ucSiteGroups = value;
            }
        }
        public string OrganizationUnitPath
        {
            get
            {
                return ucOrganizationUnitPath;
            }
            set
            {
                ucOrganizationUnitPath = value;
            }
        }

        public string CurrentFieldset
        {
            get
            {
                return ucCurrentFieldset;
            }
            set
            {
                ucCurrentFieldset = value;
            }
        }     

        /// <summary>
        /// sAMAccountName of the user being edited, kept in view state across postbacks. An empty
        /// string means no user is selected: OnPreRender then shows the gray prompt and FillTabData
        /// does nothing.
        /// </summary>
        public string CurrentUser
        {
            get
            {                
                if (ViewState["CurrentUser"] != null)
                {
                    return ViewState["CurrentUser"].ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                ViewState["CurrentUser"] = value;
            }
        }
        /// <summary>
        /// Key of the selected tab, kept in view state and GeneralTab when unset. The tab click
        /// handlers set it, CreateTabPanelsChildControl moves it off an empty tab, and OnPreRender
        /// turns it into the visible panel and highlighted header.
        /// </summary>
        public string CurrentTab
        {
            get
            {
                if (ViewState["CurrentTab"] != null)
                {
                    return ViewState["CurrentTab"].ToString();
                }
                else
                {
                    return GeneralTab;
                }                
            }
            set
            {
                ViewState["CurrentTab"] = value;
            }
        }
        /// <summary>
        /// View state flag that Page_Load reads to bind users only on the first request. Once set
        /// it stays true for the life of the page, so later postbacks keep the tree and list
        /// restored from view state.
        /// </summary>
        public bool IsBound
        {
            get
            {
                return ViewState["IsBound"] != null && (bool)ViewState["IsBound"];
            }
            set
            {
                ViewState["IsBound"] = true;
            }
        }
        /// <summary>
        /// False when never set. While false, every user search adds a clause that excludes
        /// accounts whose UserAccountControl has bit 2 set, and the tree builders also skip such
        /// entries.
        /// </summary>
        public bool ShowInactiveUsers
        {
            get
            {
                return ViewState["ShowInactiveUsers"] != null && bool.Parse(ViewState["ShowInactiveUsers"].ToString());
            }
            set
            {
                ViewState["ShowInactiveUsers"] = value;
            }
        }
        /// <summary>
        /// Overall height budget, stored under the view state key ControlHeight and 400 when unset.
        /// OnPreRender sets the user list to MaxULHeight minus 42 (358px by default) and each tab
        /// panel to MaxULHeight minus MinPanelHeight.
        /// </summary>
        public int MaxULHeight
        {
            get
            {
                if (ViewState["ControlHeight"] != null)
                    return int.Parse(ViewState["ControlHeight"].ToString());
                else
                    return 400;
            }
            set
            {
                ViewState["ControlHeight"] = value;
            }

        }
        /// <summary>
        /// Search options that GetScriptDescriptors hands to the client script as JSON. The value
        /// lives in view state, so a SearchSettings instance must be serialisable; it is null when
        /// never assigned.
        /// </summary>
        public SearchSettings UsersSearchSettings
        {
            get
            {
                return ViewState["UsersSearchSettings"] as SearchSettings;
            }
            set
            {
                ViewState["UsersSearchSettings"] = value;
            }
        }
        /// <summary>
        /// OnPreRender shows the create-user buttons only when this flag is set, CCPageUrl is not
        /// empty and the feature check passes. lbtnCreateUser_Click uses CCPageUrl as its redirect
        /// target.
        /// </summary>
        public bool ShowCreateUserLink
        {
            get
            {
                return ucShowCreateUserLink;
            }
            set
            {
                ucShowCreateUserLink = value;
            }
        }
        public string CCPageUrl
        {
            get
            {
                return ucCCPageUrl;
            }
            set
            {
                ucCCPageUrl = value;
            }
        }
        #endregion

        /// <summary>
        /// Puts localised captions on both button pairs and on the four tab spans, using the tab
        /// constants as resource keys. Buttons are set in pairs because the top and bottom rows of
        /// buttons mirror each other.
        /// </summary>
        private void FetchLocalizedText()
        {
            btnCancel.Text = btnCancel2.Text = LicenseHelper.GetLocalizedResource("CancelButton");
            btnSave.Text = btnSave2.Text = LicenseHelper.GetLocalizedResource("SaveButton");
            
            GeneralSpan.InnerHtml = LicenseHelper.GetLocalizedResource(GeneralTab);
            AboutMeSpan.InnerHtml = LicenseHelper.GetLocalizedResource(AboutMeTab);
            OrganizationSpan.InnerHtml = LicenseHelper.GetLocalizedResource(OrganizationTab);
            ContactInformationSpan.InnerHtml = LicenseHelper.GetLocalizedResource(ContactInformationTab);           
        }        

        /// <summary>
        /// Grants edit access when the signed-in user is in any group named in SiteGroups, or is a
        /// site administrator, and enables Save and Cancel only then. btnSave_Click repeats its own
        /// check on the server before writing anything. The first request also resets the selection
        /// and binds the users.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The user list is hidden on every request. It is still bound by BindUsers, whose loop
            // uses its items to preselect the signed-in user.
            dlUsers.Visible = false;
            bool accessGranted = false;
            SPUser loggedinUser = SPContext.Current.Web.CurrentUser;

            if (loggedinUser != null && SiteGroups != null)
            {
                foreach (string siteGroup in SiteGroups)
                {
                    try
                    {
                        // Any exception from this lookup, for example for a name that does not
                        // resolve to a group, is traced and the loop moves on to the next name.
                        SPGroup sharepointSiteGroup = SPContext.Current.Web.SiteGroups[siteGroup];

                        if (sharepointSiteGroup != null)
                        {
                            if (sharepointSiteGroup.ContainsCurrentUser)
                            {
                                accessGranted = true;
                                break;
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        TraceHelper.TraceMessage("VADUserService: " + exc.ToString());
                    }
                }

                // This test sits inside the SiteGroups null check, so when SiteGroups is null even
                // a site administrator gets disabled buttons here.
                if (loggedinUser.IsSiteAdmin)
                {
                    accessGranted = true;
                }
            }

            if (!accessGranted)
            {
                btnCancel.Enabled = btnCancel2.Enabled = false;
                btnSave.Enabled = btnSave2.Enabled = false;
            }
            else
            {
                btnCancel.Enabled = btnCancel2.Enabled = true;
                btnSave.Enabled = btnSave2.Enabled = true;
            }

            FetchLocalizedText();

            lbMessage.Visible = false;
            // IsBound lives in view state, so this block runs once per page. Later postbacks rely
            // on the restored tree and list and on the event handlers to refresh the edit tabs.
            if (!IsBound)
            {
                DisplayTabsPanel(false);
                CurrentUser = string.Empty;
                BindUsers();
                IsBound = true;
            }
        }

        /// <summary>
        /// Attaches all handlers during Init so they are in place before ASP.NET raises postback
        /// and change events. Both Save buttons share btnSave_Click, both Cancel buttons share
        /// btnCancel_Click and both create-user buttons share lbtnCreateUser_Click.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            dlUsers.ItemCommand += new DataListCommandEventHandler(dlUsers_ItemCommand);
            lbtnGeneral.Click += new EventHandler(lbtnGeneral_Click);
            lbtnOrganization.Click += new EventHandler(lbtnOrganization_Click);
            lbtnContactInformation.Click += new EventHandler(lbtnContactInformation_Click);
            lbtnAboutMe.Click += new EventHandler(lbtnAboutMe_Click);
            btnSave.Click += new EventHandler(btnSave_Click);
            btnSave2.Click += new EventHandler(btnSave_Click);
            btnCancel.Click += new EventHandler(btnCancel_Click);
            btnCancel2.Click += new EventHandler(btnCancel_Click);
            tvUsers.SelectedNodeChanged += new EventHandler(tvUsers_SelectedNodeChanged);
            hfClickedUser.ValueChanged += new EventHandler(hfClickedUser_ValueChanged);
            lbtnCreateUser.Click += new EventHandler(lbtnCreateUser_Click);
            lbtnCreateUser2.Click += new EventHandler(lbtnCreateUser_Click);
        }


        /// <summary>
        /// Redirects to CCPageUrl with the current request URL added as VSourcePage, and ends the
        /// response. It adds &amp; when the configured URL already holds a query string and ?
        /// otherwise; a question mark at position 0 counts as no query string. It does nothing when
        /// CCPageUrl is empty.
        /// </summary>
        private void lbtnCreateUser_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(CCPageUrl))
            {
                var ccPageUrl = CCPageUrl;

                if (ccPageUrl.IndexOf("?") > 0)
                {
                    ccPageUrl = ccPageUrl + "&VSourcePage=" + Request.Url?.ToString();
                }
                else
                {
                    ccPageUrl = ccPageUrl + "?VSourcePage=" + Request.Url?.ToString();
                }
                Response.Redirect(ccPageUrl);
            }
        }

        /// <summary>
        /// Runs when the client script changes hfClickedUser to an account picked from the search
        /// results. It acts only while the search box has text and a value is present: it selects
        /// that user, fills the tabs, removes the gray prompt and rebuilds the result list.
        /// Otherwise it shows the tree again with the grey icon.
        /// </summary>
        private void hfClickedUser_ValueChanged(object sender, EventArgs e)
        {
            if (tbSearchString.Text.Trim().Length > 0 && hfClickedUser.Value.Length > 0)
            {
                CurrentUser = hfClickedUser.Value;
                DisplayTabsPanel(true);
                FillTabData();

                if (lbMessage.Visible && lbMessage.ForeColor == Color.Gray)
                {
                    lbMessage.Visible = false;
                    lbMessage.Font.Size = FontUnit.Empty;
                    tdwpContainer.Attributes.Remove("style");
                }

                // The coloured OU icon marks that search results are showing instead of the tree;
                // every path that shows the tree sets the grey icon.
                imbTreeView.ImageUrl = SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/ou.png";

                FillControlsData();                
            }
            else
            {
                tvUsers.Style.Add(HtmlTextWriterStyle.Display, "block");
                imbTreeView.ImageUrl = SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/ou-grey.png";
            }
        }

        /// <summary>
        /// Rebuilds the client-side search result list on the server after a postback, because
        /// dynamically added DIVs are not recreated on their own. It hides the tree and shows
        /// contDiv. For each account in hfFoundUsers it borrows the label and icon from the
        /// matching tree node. Accounts missing from the tree get no entry.
        /// </summary>
        private void FillControlsData()
        {
            tvUsers.Style.Add(HtmlTextWriterStyle.Display, "none");
            contDiv.Style.Add(HtmlTextWriterStyle.Display, "block");
            string[] users = hfFoundUsers.Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string userName in users)
            {
                string foundUser = string.Empty;
                // Each root node is searched in turn, first the Users container node and then the
                // top-level OU nodes. The first root that yields a two-part value supplies the
                // entry, and the inner loop stops.
                foreach (TreeNode node in tvUsers.Nodes)
                {
                    foundUser = ExtractUserComplexValue(node, userName);
                    if (!string.IsNullOrEmpty(foundUser))
                    {
                        // The value has the form Text^#~#^ImageUrl. Because empty entries are
                        // removed, a node without an ImageUrl splits into one part and is skipped,
                        // and so does a text that itself contains the separator.
                        string[] foundUserData = foundUser.Split(new string[] { "^#~#^" }, StringSplitOptions.RemoveEmptyEntries);
                        if (foundUserData != null && foundUserData.Length == 2)
                        {
                            HtmlGenericControl holder = new HtmlGenericControl("DIV");
                            HtmlImage icon = new HtmlImage();
                            icon.Border = 0;
                            icon.Src = foundUserData[1];
                            HtmlGenericControl link = new HtmlGenericControl("A");

                            link.InnerHtml = foundUserData[0];
                            link.Attributes.Add("href", "javascript:void(0);");
                            // The vuid attribute carries the account name, the same value held by
                            // the tree nodes and by hfClickedUser; the href does not navigate.
                            link.Attributes.Add("vuid", userName);

                            if (userName == hfClickedUser.Value)
                            {
                                link.Style.Add(HtmlTextWriterStyle.FontWeight, "bold"); 
                            }

                            holder.Controls.Add(icon);
                            holder.Controls.Add(link);
                            contDiv.Controls.Add(holder);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search of a node and its descendants for the node whose Value equals
        /// userName, which is the sAMAccountName set by the tree builders. It returns the node text
        /// and image URL joined by ^#~#^, or an empty string when nothing matches. The comparison
        /// is exact and case-sensitive.
        /// </summary>
        private string ExtractUserComplexValue(TreeNode node, string userName)
        {
            string userData = string.Empty;

            if (node.Value == userName)
            {
                userData = node.Text + "^#~#^" + node.ImageUrl;
                return userData;
            }
            else
            {
                if (node.ChildNodes != null && node.ChildNodes.Count > 0)
                {
                    foreach(TreeNode childNode in node.ChildNodes)
                    {
                        userData = ExtractUserComplexValue(childNode, userName);
                        if(!string.IsNullOrEmpty(userData))
                        {
                            return userData;
                        }
                    }
                }
            }            

            return userData;
        }

        /// <summary>
        /// Fires on the postback raised by clicking a user node. User nodes keep an empty
        /// NavigateUrl so they post back for selection, while OU and root nodes use
        /// javascript:void(0) and never select. The tree stays visible because the choice came from
        /// it.
        /// </summary>
        private void tvUsers_SelectedNodeChanged(object sender, EventArgs e)
        {
            CurrentUser = tvUsers.SelectedNode.Value;
            DisplayTabsPanel(true);
            FillTabData();

            tvUsers.Style.Add(HtmlTextWriterStyle.Display, "block");
            imbTreeView.ImageUrl = SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/ou-grey.png";

            if (lbMessage.Visible && lbMessage.ForeColor == Color.Gray)
            {
                lbMessage.Visible = false;
                lbMessage.Font.Size = FontUnit.Empty;
                tdwpContainer.Attributes.Remove("style");
            }
        }

        /// <summary>
        /// Builds the per-field input controls on every request. They must exist each time so
        /// posted values and events reach them, and so FillTabData and btnSave_Click can find them
        /// by ID.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            CreateTabPanelsChildControl();
        }

        /// <summary>
        /// Applies the final look after all handlers have run. It resets every tab header and
        /// panel, then shows the one named by CurrentTab; an unknown key leaves all panels hidden.
        /// It then sizes captions and panels, shows the gray prompt when no user is selected, links
        /// the stylesheet, registers with the ScriptManager and decides the create-user buttons.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (!string.IsNullOrEmpty(CurrentTab))
            {
                tabGeneral.Attributes.Add("class", "");
                tabAboutMe.Attributes.Add("class", "");
                tabContactInformation.Attributes.Add("class", "");
                tabOrganization.Attributes.Add("class", "");

                GeneralPanel.Visible = false;
                AboutMePanel.Visible = false;
                OrganizationPanel.Visible = false;
                ContactInformationPanel.Visible = false;

                switch (CurrentTab)
                {
                    case GeneralTab:
                        tabGeneral.Attributes["class"] = "vitro_tabs_nav_selected";
                        GeneralPanel.Visible = true;
                        break;
                    case AboutMeTab:
                        tabAboutMe.Attributes["class"] = "vitro_tabs_nav_selected";
                        AboutMePanel.Visible = true;
                        break;
                    case ContactInformationTab:
                        tabContactInformation.Attributes["class"] = "vitro_tabs_nav_selected";
                        ContactInformationPanel.Visible = true;
                        break;
                    case OrganizationTab:
                        tabOrganization.Attributes["class"] = "vitro_tabs_nav_selected";
                        OrganizationPanel.Visible = true;
                        break;
                    default:
                        break;
                }
            }

            AboutMeSpan.Style.Add("min-height", IconWidth + "px");
            AboutMeSpan.Style.Add("height", IconWidth + "px");

            GeneralSpan.Style.Add("min-height", IconWidth + "px");
            GeneralSpan.Style.Add("height", IconWidth + "px");

            ContactInformationSpan.Style.Add("min-height", IconWidth + "px");
            ContactInformationSpan.Style.Add("height", IconWidth + "px");

            OrganizationSpan.Style.Add("min-height", IconWidth + "px");
            OrganizationSpan.Style.Add("height", IconWidth + "px");
            
            // With the default MaxULHeight of 400 the user list is 358px tall. Each panel gets 400
            // minus MinPanelHeight and scrolls vertically when its rows are taller.
            divUsersList.Style.Add(HtmlTextWriterStyle.Height, (MaxULHeight - 42).ToString() + "px");

            GeneralPanel.Style.Add(HtmlTextWriterStyle.Height, (MaxULHeight - MinPanelHeight).ToString() + "px");
            GeneralPanel.Style.Add(HtmlTextWriterStyle.OverflowY, "auto");
            AboutMePanel.Style.Add(HtmlTextWriterStyle.Height, (MaxULHeight - MinPanelHeight).ToString() + "px");
            AboutMePanel.Style.Add(HtmlTextWriterStyle.OverflowY, "auto");
            ContactInformationPanel.Style.Add(HtmlTextWriterStyle.Height, (MaxULHeight - MinPanelHeight).ToString() + "px");
            ContactInformationPanel.Style.Add(HtmlTextWriterStyle.OverflowY, "auto");
            OrganizationPanel.Style.Add(HtmlTextWriterStyle.Height, (MaxULHeight - MinPanelHeight).ToString() + "px");
            OrganizationPanel.Style.Add(HtmlTextWriterStyle.OverflowY, "auto");
            
            // The prompt is added only when no other message is visible, so an error or success
            // text set earlier in this request is kept.
            if (CurrentUser.Length == 0 && !lbMessage.Visible)
            {
                lbMessage.ForeColor = Color.Gray;
                lbMessage.Text = LicenseHelper.GetLocalizedResource("ClickUserMessage");
                lbMessage.Visible = true;
                lbMessage.Font.Size = FontUnit.Point(10);
                tdwpContainer.Attributes.Add("style", "padding-top:40px;");
            }

            base.OnPreRender(e);
            
            // A stylesheet link is added to the page head on each request. This needs a
            // server-side head element, because Page.Header is null without one.
            HtmlLink link = new HtmlLink();
            link.Attributes.Add("href", SPContext.Current.Web.Url + "/_layouts/1033/styles/forms.css");
            link.Attributes.Add("rel", "stylesheet");
            link.Attributes.Add("type", "text/css");
            this.Page.Header.Controls.Add(link);

            // A ScriptManager must be on the page, or the control throws. Render relies on
            // PageScriptManager being set here.
            PageScriptManager = ScriptManager.GetCurrent(this.Page);

            if (PageScriptManager != null)
            {
                PageScriptManager.RegisterScriptControl(this);
            }
            else
            {
                throw new ArgumentNullException("scriptManager");
            }

            // The create-user buttons need all three: the feature with this ID activated,
            // ShowCreateUserLink set, and a non-empty CCPageUrl.
            if (LicenseHelper.HasFeatureActivated(new Guid("B5C9E460-E4F6-463e-84D5-840200E56054")) && ShowCreateUserLink && !string.IsNullOrEmpty(CCPageUrl))
            {
                lbtnCreateUser.Visible = lbtnCreateUser2.Visible = true;
            }
            else
            {
                lbtnCreateUser.Visible = lbtnCreateUser2.Visible = false;
            }
        }
        /// <summary>
        /// Set in OnPreRender and used in Render; it is null before OnPreRender runs.
        /// </summary>
        [System.CLSCompliant(false)]
        protected ScriptManager PageScriptManager;

        #region IScriptControl

        /// <summary>
        /// RegisterScriptDescriptors must come after the RegisterScriptControl call in OnPreRender.
        /// The ScriptManager then calls GetScriptDescriptors to write the client component
        /// creation.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            PageScriptManager.RegisterScriptDescriptors(this);
            base.Render(writer);
        }

        #endregion

        /// <summary>
        /// Ends the request with a redirect when the RedirectURL parameter resolves to an accepted
        /// URL; otherwise it returns and the page renders normally. Request.Params merges the query
        /// string, form, cookies and server variables, so any of them can supply the value.
        /// </summary>
        private void CheckRedirect()
        {
            var r = Request.Params["RedirectURL"];
            if (!string.IsNullOrWhiteSpace(r))
            {
                Uri target;
                if (TryGetSameHostUrl(r, out target))
                {
                    // Passing true ends the response, so nothing after this call in the calling
                    // handler runs.
                    Response.Redirect(target.AbsoluteUri, true);
                }
            }
        }

        /// <summary>
        /// Resolves url against the current request URL, so a relative value takes over the current
        /// scheme and host. The result is accepted only when its scheme is http or https and its
        /// host equals the current host, ignoring case. For example, page.aspx passes; an absolute
        /// URL naming another host fails the host test; a javascript: value fails the scheme test.
        /// </summary>
        private bool TryGetSameHostUrl(string url, out Uri target)
        {
            target = null;
            Uri current = Request.Url;
            if (current == null || !Uri.TryCreate(current, url.Trim(), out target))
            {
                return false;
            }

            return (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
                && string.Equals(target.Host, current.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws away unsaved edits by reloading the selected user's directory values into the tab
        /// controls over the posted values. It then clears the search text and both hidden fields,
        /// shows the tree with the grey icon, and finally checks for a RedirectURL.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {            
            FillTabData();
            tbSearchString.Text = "";
            hfFoundUsers.Value = hfClickedUser.Value = "";
            tvUsers.Style.Add(HtmlTextWriterStyle.Display, "block");
            imbTreeView.ImageUrl = SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/ou-grey.png";
            
            CheckRedirect();
        }

        /// <summary>
        /// Writes the edited values back to the selected directory user. It repeats the access
        /// check, then walks the fieldset's definitions and checks and copies each field that is
        /// both viewable and editable onto the DirectoryEntry. The first failed check shows a red
        /// message and returns before CommitChanges, so nothing is written and the posted values
        /// stay in the form.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {            
            SPUser loggedinUser = SPContext.Current.Web.CurrentUser;
            SPGroupCollection userGroups = SPContext.Current.Web.SiteGroups;
            bool accessGranted = false;
            // Membership is tested by walking every site group and matching names from SiteGroups,
            // so a listed name that matches no group is never a hit. The site administrator test
            // below applies even when SiteGroups is null.
            foreach (SPGroup s in userGroups)
            {
                if (SiteGroups != null)
                {
                    if (SiteGroups.Contains(s.Name) && s.ContainsCurrentUser)
                    {
                        accessGranted = true;
                        break;
                    }
                }
            }

            if (loggedinUser.IsSiteAdmin)
            {
                accessGranted = true;
            }

            // Without access the handler returns with no message. Page_Load has already disabled
            // the buttons for such users.
            if (!accessGranted)
                return;
            
            DataTable fields = FieldDefinitionManager.GetFieldDefinitions(CurrentFieldset);
            // CurrentUser is escaped before it goes into the filter, so characters such as * or (
            // in an account name are matched literally.
            DirectorySearcher ds = InitializeDirectorySearcher("(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(CurrentUser) + "))");
            if (ds != null)
            {
                try
                {
                    // FindOne returns null when no account matches; the exception that follows is
                    // caught by the outer catch, which shows it and hides the tabs. The using
                    // block disposes the entry once the work is done.
                    using (DirectoryEntry newUser = ds.FindOne().GetDirectoryEntry())
                    {
                        if (newUser != null)
                        {
                            try
                            {
                                foreach (DataRow dr in fields.Rows)
                                {
                                    // FieldFormat names a format item. Here ruleComment receives
                                    // that item's FieldFormatRegEx pattern, which values are
                                    // checked against, whereas FillTabData and
                                    // CreateTabPanelsChildControl read FieldFormatComment from the
                                    // same item.
                                    string rule = "";
                                    if (dr["FieldFormat"] != null)
                                    {
                                        rule = dr["FieldFormat"].ToString();
                                    }
                                    string ruleComment = "";
                                    if (rule.Length > 0)
                                    {
                                        SPListItem ruleItem = FieldDefinitionManager.FindFieldFormat(rule);
                                        if (ruleItem != null)
                                        {
                                            if (ruleItem["FieldFormatRegEx"] != null)
                                            {
                                                ruleComment = ruleItem["FieldFormatRegEx"].ToString();
                                            }
                                        }
                                    }
                                    // Definition flags are compared with ADConfigResources.Yes;
                                    // any other text, including an empty cell, counts as false.
                                    bool allowEmpty = dr["AllowEmptyValues"].ToString() == ADConfigResources.Yes;
                                    bool allowMultiple = dr["AllowMultipleValues"].ToString() == ADConfigResources.Yes;
                                    bool isLookup = dr["IsLookup"].ToString() == ADConfigResources.Yes;
                                    string lookupValues = "";
                                    if (dr["LookupValues"] != null)
                                    {
                                        lookupValues = dr["LookupValues"].ToString();
                                    }

                                    int maxValueLength = 0;
                                    if (dr["MaxValueLength"] != null && dr["MaxValueLength"].ToString().Length > 0)
                                    {
                                        maxValueLength = int.Parse(dr["MaxValueLength"].ToString());
                                    }

                                    // Fields that are not both viewable and editable are skipped,
                                    // so values that are read-only or hidden are never written
                                    // back.
                                    if (dr["AllowEdit"].ToString() == ADConfigResources.Yes && dr["AllowView"].ToString() == ADConfigResources.Yes)
                                    {
                                        string fieldControlType = string.Empty;
                                        if (dr["FieldType"] != null)
                                        {
                                            fieldControlType = dr["FieldType"].ToString();
                                        }

                                        string propName = dr["PropertyName"].ToString();

                                        // Control IDs follow tbValue_<fieldset>_<property>, the
                                        // scheme CreateTabPanelsChildControl assigns. A null
                                        // result skips the field.
                                        Control control = FindControl("tbValue_" + CurrentFieldset + "_" + propName);

                                        if (control != null)
                                        {
                                            // Empty, String and Integer field types share this
                                            // path. Lookup String fields were built as drop-downs
                                            // and are handled by the DropDownList branch below.
                                            if (string.IsNullOrEmpty(fieldControlType) || fieldControlType == "String" || fieldControlType == "Integer")
                                            {
                                                if (control is TextBox)
                                                {
                                                    TextBox tb = control as TextBox;
                                                    // Emptiness is judged on trimmed text, so a value
                                                    // made only of spaces counts as empty.
                                                    if (!allowEmpty)
                                                    {
                                                        if (tb.Text.Trim().Length == 0)
                                                        {
                                                            lbMessage.Visible = true;
                                                            lbMessage.ForeColor = Color.Red;
                                                            lbMessage.Font.Size = FontUnit.Empty;
                                                            string msgTemplate = "Field with name\"{0}\" at tab \"{1}\" does not allow empty values.";
                                                            lbMessage.Text = string.Format(msgTemplate, dr["Title"].ToString(), dr["TabName"].ToString());
                                                            return;
                                                        }
                                                    }
                                                    if (ruleComment.Length > 0)
                                                    {
                                                        if(tb.Text.Trim().Length > 0)
                                                        {
                                                            // Regex.IsMatch succeeds when the pattern matches
                                                            // anywhere in the value, so a pattern needs ^ and $
                                                            // to constrain the whole text. The check runs only
                                                            // on non-empty text, so an allowed empty value skips
                                                            // it.
                                                            Regex r = new Regex(ruleComment);
                                                            if (allowMultiple)
                                                            {
                                                                // Multi-valued text holds one value per line. Each
                                                                // non-empty line must match, and the first line that
                                                                // fails is named in the message: lines a1, b, a2
                                                                // against ^a\d$ report b.
                                                                string[] values = tb.Text.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                                                bool allValuesAcceptable = true;
                                                                string unacceptableValue = "";
                                                                if (values != null && values.Length > 0)
                                                                {
                                                                    foreach (string value in values)
                                                                    {
                                                                        if (!r.IsMatch(value))
                                                                        {
                                                                            allValuesAcceptable = false;
                                                                            unacceptableValue = value;
                                                                            break;
                                                                        }
                                                                    }

                                                                    if (!allValuesAcceptable)
                                                                    {
                                                                        lbMessage.Visible = true;
                                                                        lbMessage.ForeColor = Color.Red;
                                                                        lbMessage.Font.Size = FontUnit.Empty;
                                                                        string msgTemplate = "Value \"{0}\" in field \"{1}\" at tab \"{2}\" does not match to input pattern which was specified in settings.";
                                                                        lbMessage.Text = string.Format(msgTemplate, unacceptableValue, dr["Title"].ToString(), dr["TabName"].ToString());
                                                                        return;
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                if (!r.IsMatch(tb.Text.Trim()))
                                                                {
                                                                    lbMessage.Visible = true;
                                                                    lbMessage.ForeColor = Color.Red;
                                                                    lbMessage.Font.Size = FontUnit.Empty;
                                                                    string msgTemplate = "Value in field \"{0}\" at tab \"{1}\" does not match to input pattern which was specified in settings.";
                                                                    lbMessage.Text = string.Format(msgTemplate, dr["Title"].ToString(), dr["TabName"].ToString());
                                                                    return;
                                                                }
                                                            }                                                        
                                                        }
                                                    }

                                                    // Range checks run only when the bound parses as an
                                                    // integer and the box is not empty. Text that is not
                                                    // an integer is reported only when at least one
                                                    // bound parses; with no bounds it reaches the write
                                                    // below, where the failed parse clears the
                                                    // attribute. Example: minimum 1, maximum 10 and
                                                    // input 12 passes the first check and fails the
                                                    // second.
                                                    if (fieldControlType == "Integer")
                                                    {
                                                        if (dr["MinIntValue"] != null)
                                                        {
                                                            int minValue = 0;
                                                            if (int.TryParse(dr["MinIntValue"].ToString(), out minValue))
                                                            {
                                                                if (!string.IsNullOrEmpty(tb.Text))
                                                                {
                                                                    int currentValue = 0;
                                                                    if (int.TryParse(tb.Text.Trim(), out currentValue))
                                                                    {
                                                                        if (currentValue < minValue)
                                                                        {
                                                                            lbMessage.Visible = true;
                                                                            lbMessage.ForeColor = Color.Red;
                                                                            lbMessage.Font.Size = FontUnit.Empty;
                                                                            string msgTemplate = "Value in field \"{0}\" at tab \"{1}\" is less than minimum value which was specified in settings.";
                                                                            lbMessage.Text = string.Format(msgTemplate, dr["Title"].ToString(), dr["TabName"].ToString());
                                                                            return;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        lbMessage.Visible = true;
                                                                        lbMessage.ForeColor = Color.Red;
                                                                        lbMessage.Font.Size = FontUnit.Empty;
                                                                        string msgTemplate = "Value in field \"{0}\" at tab \"{1}\" is not valid integer number.";
                                                                        lbMessage.Text = string.Format(msgTemplate, dr["Title"].ToString(), dr["TabName"].ToString());
                                                                        return;
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        if (dr["MaxIntValue"] != null)
                                                        {
                                                            int maxValue = 0;
                                                            if (int.TryParse(dr["MaxIntValue"].ToString(), out maxValue))
                                                            {
                                                                if (!string.IsNullOrEmpty(tb.Text))
                                                                {
                                                                    int currentValue = 0;
                                                                    if (int.TryParse(tb.Text.Trim(), out currentValue))
                                                                    {
                                                                        if (currentValue > maxValue)
                                                                        {
                                                                            lbMessage.Visible = true;
                                                                            lbMessage.ForeColor = Color.Red;
                                                                            lbMessage.Font.Size = FontUnit.Empty;
                                                                            string msgTemplate = "Value in field \"{0}\" at tab \"{1}\" is greater than maximum value which was specified in settings.";
                                                                            lbMessage.Text = string.Format(msgTemplate, dr["Title"].ToString(), dr["TabName"].ToString());
                                                                            return;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        lbMessage.Visible = true;
                                                                        lbMessage.ForeColor = Color.Red;
                                                                        lbMessage.Font.Size = FontUnit.Empty;
                                                                        string msgTemplate = "Value in field \"{0}\" at tab \"{1}\" is not valid integer number.";
                                                                        lbMessage.Text = string.Format(msgTemplate, dr["Title"].ToString(), dr["TabName"].ToString());
                                                                        return;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    
                                                    // Properties.Contains tells whether the attribute
                                                    // currently has a value on the entry. The two
                                                    // branches differ mainly in how they treat an empty
                                                    // box.
                                                    if (newUser.Properties.Contains(propName))
                                                    {
                                                        if (allowMultiple)
                                                        {
                                                            // An empty box reaches this point only when empty
                                                            // values are allowed, and then it clears all values.
                                                            // Otherwise the current values are replaced by the
                                                            // non-empty lines, each stored untrimmed.
                                                            if (string.IsNullOrEmpty(tb.Text.Trim()) & allowEmpty)
                                                            {
                                                                newUser.Properties[propName].Clear();
                                                            }
                                                            else
                                                            {
                                                                string[] values = tb.Text.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                                                if (values != null && values.Length > 0)
                                                                {
                                                                    newUser.Properties[propName].Clear();
                                                                    foreach (string value in values)
                                                                    {
                                                                        newUser.Properties[propName].Add(value);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // A single-valued Integer field stores the parsed
                                                            // int, and text that does not parse clears the
                                                            // attribute. A String field stores the text as
                                                            // typed, untrimmed, unless it is empty and allowed,
                                                            // which clears it.
                                                            int val;
                                                            if (fieldControlType == "Integer")
                                                            {
                                                                if (int.TryParse(tb.Text.Trim(), out val))
                                                                {
                                                                    newUser.Properties[propName].Value = val;
                                                                }
                                                                else
                                                                {
                                                                    newUser.Properties[propName].Clear();
                                                                }
                                                            }
                                                            else
                                                            {
                                                                if (string.IsNullOrEmpty(tb.Text.Trim()) & allowEmpty)
                                                                {
                                                                    newUser.Properties[propName].Clear();
                                                                }
                                                                else
                                                                {
                                                                    newUser.Properties[propName].Value = tb.Text;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The attribute has no value yet. Non-empty text
                                                        // adds it in the same forms as above; empty text
                                                        // clears when allowed and otherwise stops with the
                                                        // empty-value message.
                                                        if (!string.IsNullOrEmpty(tb.Text.Trim()))
                                                        {
                                                            if (allowMultiple)
                                                            {
                                                                string[] values = tb.Text.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                                                if (values != null && values.Length > 0)
                                                                {
                                                                    foreach (string value in values)
                                                                    {
                                                                        newUser.Properties[propName].Add(value);
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                int val;
                                                                if (fieldControlType == "Integer")
                                                                {
                                                                    if (int.TryParse(tb.Text.Trim(), out val))
                                                                    {
                                                                        newUser.Properties[propName].Value = val;
                                                                    }
                                                                    else
                                                                    {
                                                                        newUser.Properties[propName].Clear();
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    newUser.Properties[propName].Value = tb.Text;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (allowEmpty)
                                                            {
                                                                newUser.Properties[propName].Clear();
                                                            }
                                                            else
                                                            {
                                                                lbMessage.Visible = true;
                                                                lbMessage.ForeColor = Color.Red;
                                                                lbMessage.Font.Size = FontUnit.Empty;
                                                                string msgTemplate = "Field with name\"{0}\" at tab \"{1}\" does not allow empty values.";
                                                                lbMessage.Text = string.Format(msgTemplate, dr["Title"].ToString(), dr["TabName"].ToString());
                                                                return;
                                                            }
                                                        }
                                                    }
                                                }
                                                // Drop-downs on this path come from lookup String
                                                // fields. Their optional None item has an empty
                                                // value, which clears the attribute; any other
                                                // choice is stored as the single value.
                                                if (control is DropDownList)
                                                {
                                                    DropDownList ddl = control as DropDownList;

                                                    if (newUser.Properties.Contains(propName))
                                                    {
                                                        if (!string.IsNullOrEmpty(ddl.SelectedValue))
                                                        {
                                                            newUser.Properties[propName].Value = ddl.SelectedValue;
                                                        }
                                                        else
                                                        {
                                                            newUser.Properties[propName].Clear();
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (!string.IsNullOrEmpty(ddl.SelectedValue))
                                                        {
                                                            newUser.Properties[propName].Add(ddl.SelectedValue);
                                                        }
                                                    }
                                                }
                                            }
                                            else if (fieldControlType == "Boolean")
                                            {
                                                // A checkbox always writes its state, so a Boolean
                                                // attribute that had no value becomes false after
                                                // any save that includes the field.
                                                if (control is CheckBox)
                                                {
                                                    CheckBox cb = control as CheckBox;
                                                    newUser.Properties[propName].Value = cb.Checked;
                                                }
                                            }
                                            else if (fieldControlType == "Person")
                                            {
                                                // Person drop-downs use distinguished names as
                                                // values and "0" for the blank item
                                                // CreateTabPanelsChildControl adds when empty values
                                                // are allowed. Choosing "0" clears an existing value
                                                // and leaves a missing one absent.
                                                if (control is DropDownList)
                                                {
                                                    DropDownList ddl = control as DropDownList;
                                                    if (ddl.SelectedValue == "0" && !allowEmpty)
                                                    {
                                                        lbMessage.Visible = true;
                                                        lbMessage.ForeColor = Color.Red;
                                                        lbMessage.Font.Size = FontUnit.Empty;
                                                        string msgTemplate = "Field with name\"{0}\" at tab \"{1}\" does not allow empty values.";
                                                        lbMessage.Text = string.Format(msgTemplate, dr["Title"].ToString(), dr["TabName"].ToString());
                                                        return;
                                                    }

                                                    if (newUser.Properties.Contains(propName))
                                                    {
                                                        if (ddl.SelectedValue != "0")
                                                        {
                                                            newUser.Properties[propName].Value = ddl.SelectedValue;
                                                        }
                                                        else
                                                        {
                                                            newUser.Properties[propName].Clear();
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (ddl.SelectedValue != "0")
                                                        {
                                                            newUser.Properties[propName].Value = ddl.SelectedValue;
                                                        }
                                                    }
                                                }
                                            }
                                            else if (fieldControlType == "DateTime")
                                            {
                                                // IsDateEmpty marks a blank picker. A blank picker
                                                // on a field that allows empty values clears an
                                                // existing value and leaves a missing one absent.
                                                if (control is DateTimeControl)
                                                {
                                                    DateTimeControl dtc = control as DateTimeControl;
                                                    if (!allowEmpty && dtc.IsDateEmpty)
                                                    {
                                                        lbMessage.Visible = true;
                                                        lbMessage.ForeColor = Color.Red;
                                                        lbMessage.Font.Size = FontUnit.Empty;
                                                        string msgTemplate = "Field with name\"{0}\" at tab \"{1}\" does not allow empty values.";
                                                        lbMessage.Text = string.Format(msgTemplate, dr["Title"].ToString(), dr["TabName"].ToString());
                                                        return;
                                                    }

                                                    if (newUser.Properties.Contains(propName))
                                                    {
                                                        if (allowEmpty && dtc.IsDateEmpty)
                                                        {
                                                            newUser.Properties[propName].Clear();
                                                        }
                                                        else
                                                        {
                                                            newUser.Properties[propName].Value = dtc.SelectedDate;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (!dtc.IsDateEmpty)
                                                        {
                                                            newUser.Properties[propName].Value = dtc.SelectedDate;
                                                        }
                                                    }

                                                }
                                            }
                                            else if (fieldControlType == "Image")
                                            {
                                                // Image fields pair the upload with a cbValue_ Clear
                                                // checkbox, and a ticked checkbox wins: nothing is
                                                // uploaded and the attribute is cleared. Otherwise a
                                                // posted file whose content type contains image and
                                                // also jpeg or jpg, such as image/jpeg, is stored as
                                                // a byte array. Other types are ignored without a
                                                // message, and read errors are only traced.
                                                if (control is FileUpload)
                                                {
                                                    Control chControl = FindControl("cbValue_" + CurrentFieldset + "_" + propName);
                                                    bool clearValue = false;

                                                    if (chControl != null && chControl is CheckBox)
                                                    {
                                                        clearValue = (chControl as CheckBox).Checked;
                                                    }

                                                    FileUpload uploadCtrl = control as FileUpload;

                                                    if (uploadCtrl.PostedFile != null)
                                                    {
                                                        if (uploadCtrl.PostedFile.ContentType.Contains("jpeg") || uploadCtrl.PostedFile.ContentType.Contains("jpg"))
                                                        {
                                                            if (uploadCtrl.PostedFile.ContentType.Contains("image"))
                                                            {
                                                                if (uploadCtrl.PostedFile.InputStream != null && !clearValue)
                                                                {
                                                                    try
                                                                    {
                                                                        Byte[] imageData = new Byte[uploadCtrl.PostedFile.InputStream.Length];
                                                                        uploadCtrl.PostedFile.InputStream.Read(imageData, 0, (int)uploadCtrl.PostedFile.InputStream.Length);

                                                                        newUser.Properties[propName].Value = imageData;
                                                                    }
                                                                    catch (Exception exc)
                                                                    {
                                                                        TraceHelper.TraceMessage(exc.ToString());
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                    if (clearValue)
                                                    {
                                                        if (newUser.Properties.Contains(propName))
                                                        {
                                                            newUser.Properties[propName].Clear();
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }                                
                                
                                // One commit writes every change gathered above. A directory
                                // error, such as a rejected value, lands in the catch below and
                                // its message is shown in red.
                                newUser.CommitChanges();
                                
                                lbMessage.Visible = true;
                                lbMessage.ForeColor = Color.Green;
                                lbMessage.Text = LicenseHelper.GetLocalizedResource("SaveSuccessMessage");
                                lbMessage.Font.Size = FontUnit.Empty;
                            }
                            catch (Exception exc)
                            {
                                lbMessage.Visible = true;
                                lbMessage.ForeColor = Color.Red;
                                lbMessage.Text = exc.Message;
                                TraceHelper.TraceMessage(exc.ToString());
                                lbMessage.Font.Size = FontUnit.Empty;                                
                            }
                            finally
                            {
                                // This finally block runs on success, on failure and on the early
                                // check returns alike, so the search result list is rebuilt
                                // whenever one was showing.
                                if (hfClickedUser.Value.Length > 0 && hfFoundUsers.Value.Length > 0)
                                {
                                    FillControlsData();
                                }
                            }

                            // Reached only when no check failed. It reloads the controls from the
                            // directory so they show what was actually stored, for example an
                            // Integer field cleared because its text did not parse.
                            FillTabData();
                        }
                    }
                }
                catch (Exception exc)
                {
                    lbMessage.ForeColor = Color.Red;
                    lbMessage.Text = exc.Message;
                    TraceHelper.TraceMessage(exc.ToString());
                    lbMessage.Visible = true;
                    lbMessage.Font.Size = FontUnit.Empty;
                    DisplayTabsPanel(false);
                }
            }

            // Failed checks and a denied save return earlier, so they never reach this redirect
            // check.
            CheckRedirect();
        }        

        /// <summary>
        /// A tab click only switches CurrentTab, which OnPreRender turns into the visible panel.
        /// The search result list is rebuilt when one was showing, because its dynamic entries do
        /// not survive the postback. The other three tab handlers work the same way.
        /// </summary>
        private void lbtnAboutMe_Click(object sender, System.EventArgs e)
        {
            CurrentTab = AboutMeTab;
            if (hfClickedUser.Value.Length > 0 && hfFoundUsers.Value.Length > 0)
            {
                FillControlsData();
            }
        }

        private void lbtnContactInformation_Click(object sender, System.EventArgs e)
        {
            CurrentTab = ContactInformationTab;
            if (hfClickedUser.Value.Length > 0 && hfFoundUsers.Value.Length > 0)
            {
                FillControlsData();
            }
        }

        private void lbtnOrganization_Click(object sender, System.EventArgs e)
        {
            CurrentTab = OrganizationTab;
            if (hfClickedUser.Value.Length > 0 && hfFoundUsers.Value.Length > 0)
            {
                FillControlsData();
            }
        }

        private void lbtnGeneral_Click(object sender, System.EventArgs e)
        {
            CurrentTab = GeneralTab;
            if (hfClickedUser.Value.Length > 0 && hfFoundUsers.Value.Length > 0)
            {
                FillControlsData();
            }
        }

        /// <summary>
        /// Handles the list's Edit command. CommandArgument carries the account name, the same
        /// value BindUsers compares with the signed-in login, and the clicked item becomes the
        /// selected one.
        /// </summary>
        private void dlUsers_ItemCommand(object source, DataListCommandEventArgs e)
        {
            if (e.CommandName == "Edit")
            {
                CurrentUser = e.CommandArgument.ToString();
                DisplayTabsPanel(true);
                dlUsers.SelectedIndex = e.Item.ItemIndex;

                FillTabData();

                if (lbMessage.Visible && lbMessage.ForeColor == Color.Gray)
                {
                    lbMessage.Visible = false;
                    lbMessage.Font.Size = FontUnit.Empty;
                    tdwpContainer.Attributes.Remove("style");
                }
            }
        }

        /// <summary>
        /// Copies the selected user's directory values into the controls built by
        /// CreateTabPanelsChildControl, overwriting whatever was posted. It does nothing without a
        /// CurrentUser. Values are shown only when AllowView is Yes, and controls are disabled when
        /// AllowEdit is not Yes. Any failure, including an unknown account, shows the error in red
        /// and hides the tabs.
        /// </summary>
        private void FillTabData()
        {           
            if (!string.IsNullOrEmpty(CurrentUser))
            {
                DataTable fields = FieldDefinitionManager.GetFieldDefinitions(CurrentFieldset);
                DirectorySearcher ds = InitializeDirectorySearcher("(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(CurrentUser) + "))");
                if (ds != null)
                {
                    try
                    {
                        // FindOne yields null when the account no longer exists; the exception
                        // that follows is handled by the catch at the end.
                        DirectoryEntry newUser = ds.FindOne().GetDirectoryEntry();
                        foreach (DataRow dr in fields.Rows)
                        {
                            string rule = "";
                            if (dr["FieldFormat"] != null)
                            {
                                rule = dr["FieldFormat"].ToString();
                            }
                            string ruleComment = "";
                            if (rule.Length > 0)
                            {
                                SPListItem ruleItem = FieldDefinitionManager.FindFieldFormat(rule);
                                if (ruleItem != null)
                                {
                                    if (ruleItem["FieldFormatComment"] != null)
                                    {
                                        ruleComment = ruleItem["FieldFormatComment"].ToString();
                                    }
                                }
                            }
                            bool allowEmpty = dr["AllowEmptyValues"].ToString() == ADConfigResources.Yes;
                            bool allowMultiple = dr["AllowMultipleValues"].ToString() == ADConfigResources.Yes;
                            bool isLookup = dr["IsLookup"].ToString() == ADConfigResources.Yes;
                            string lookupValues = "";
                            if (dr["LookupValues"] != null)
                            {
                                lookupValues = dr["LookupValues"].ToString();
                            }
                            int maxValueLength = 0;
                            if (dr["MaxValueLength"] != null && dr["MaxValueLength"].ToString().Length > 0)
                            {
                                maxValueLength = int.Parse(dr["MaxValueLength"].ToString());
                            }

                            string fieldControlType = string.Empty;
                            if (dr["FieldType"] != null)
                            {
                                fieldControlType = dr["FieldType"].ToString();
                            }

                            Control control = FindControl("tbValue_" + CurrentFieldset + "_" + dr["PropertyName"].ToString());

                            if (string.IsNullOrEmpty(fieldControlType) || fieldControlType == "String" || fieldControlType == "Integer")
                            {
                                if (control != null)
                                {
                                    if (control is TextBox)
                                    {
                                        TextBox tb = control as TextBox;
                                        // The box is cleared first so that a user without this
                                        // attribute does not keep the previous user's text.
                                        tb.Text = string.Empty;
                                        if (newUser.Properties.Contains(dr["PropertyName"].ToString()) && dr["AllowView"].ToString() == ADConfigResources.Yes)
                                        {
                                            if (allowMultiple)
                                            {
                                                // Multi-valued attributes are written one per line,
                                                // each followed by \r\n, so the values a and b
                                                // become "a\r\nb\r\n". btnSave_Click splits on \r\n
                                                // and drops empty entries, so the trailing line
                                                // break does not add a value on save.
                                                foreach (object member in newUser.Properties[dr["PropertyName"].ToString()])
                                                {
                                                    tb.Text += member.ToString() + "\r\n";
                                                }
                                            }
                                            else
                                            {
                                                tb.Text = newUser.Properties[dr["PropertyName"].ToString()].Value.ToString();
                                            }

                                            if (dr["AllowEdit"].ToString() != ADConfigResources.Yes)
                                            {
                                                tb.Enabled = false;
                                            }
                                        }
                                    }
                                    if (control is DropDownList)
                                    {
                                        DropDownList ddl = control as DropDownList;

                                        if (newUser.Properties.Contains(dr["PropertyName"].ToString()) && dr["AllowView"].ToString() == ADConfigResources.Yes)
                                        {
                                            // A stored value missing from the list falls back to
                                            // the first item, which is the None item when empty
                                            // values are allowed.
                                            if (ddl.Items.FindByValue(newUser.Properties[dr["PropertyName"].ToString()].Value.ToString()) != null)
                                            {
                                                ddl.SelectedValue = newUser.Properties[dr["PropertyName"].ToString()].Value.ToString();
                                            }
                                            else
                                            {
                                                ddl.SelectedIndex = 0;
                                            }

                                            if (dr["AllowEdit"].ToString() != ADConfigResources.Yes)
                                            {
                                                ddl.Enabled = false;
                                            }
                                        }
                                        else
                                        {
                                            ddl.SelectedIndex = 0;
                                        }
                                    }
                                }
                            }
                            else if (fieldControlType == "Boolean")
                            {
                                if (control is CheckBox)
                                {
                                    CheckBox cb = control as CheckBox;
                                    if (newUser.Properties.Contains(dr["PropertyName"].ToString()) && dr["AllowView"].ToString() == ADConfigResources.Yes)
                                    {
                                        // bool.Parse accepts only true or false text, in any
                                        // letter case. Any other stored value throws and ends the
                                        // fill through the catch below.
                                        cb.Checked = bool.Parse(newUser.Properties[dr["PropertyName"].ToString()].Value.ToString());

                                        if (dr["AllowEdit"].ToString() != ADConfigResources.Yes)
                                        {
                                            cb.Enabled = false;
                                        }
                                    }
                                }
                            }
                            else if (fieldControlType == "DateTime")
                            {
                                if (control is DateTimeControl)
                                {
                                    DateTimeControl dtc = control as DateTimeControl;
                                    dtc.ClearSelection();
                                    if (newUser.Properties.Contains(dr["PropertyName"].ToString()) && dr["AllowView"].ToString() == ADConfigResources.Yes)
                                    {
                                        System.DateTime dt = DateTime.MinValue;

                                        // The stored value is parsed with the current culture
                                        // first and then with the invariant culture. A value
                                        // neither can read leaves the picker cleared; SelectedDate
                                        // is assigned again when reading it back gives a different
                                        // value.
                                        if (System.DateTime.TryParse(newUser.Properties[dr["PropertyName"].ToString()].Value.ToString(), CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))
                                        {
                                            dtc.SelectedDate = dt;
                                            if (dtc.SelectedDate != dt)
                                            {
                                                dtc.SelectedDate = dt;
                                            }
                                        }
                                        else
                                        if (System.DateTime.TryParse(newUser.Properties[dr["PropertyName"].ToString()].Value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                                        {
                                            dtc.SelectedDate = dt;
                                            if (dtc.SelectedDate != dt)
                                            {
                                                dtc.SelectedDate = dt;
                                            }
                                        }

                                        if (dr["AllowEdit"].ToString() != ADConfigResources.Yes)
                                        {
                                            dtc.Enabled = false;
                                        }
                                    }
                                }
                            }
                            else if (fieldControlType == "Person")
                            {
                                if (control is DropDownList)
                                {
                                    DropDownList ddl = control as DropDownList;

                                    // A stored distinguished name that is not in the list leaves
                                    // the selection unchanged. A missing or hidden value selects
                                    // the first item.
                                    if (newUser.Properties.Contains(dr["PropertyName"].ToString()) && dr["AllowView"].ToString() == ADConfigResources.Yes)
                                    {
                                        if (ddl.Items.FindByValue(newUser.Properties[dr["PropertyName"].ToString()].Value.ToString()) != null)
                                        {
                                            ddl.SelectedValue = newUser.Properties[dr["PropertyName"].ToString()].Value.ToString();
                                        }
                                    }
                                    else
                                    {
                                        ddl.SelectedIndex = 0;
                                    }

                                    // Unlike the text branch, the Person drop-down is disabled by
                                    // AllowEdit whether or not a value is shown.
                                    if (dr["AllowEdit"].ToString() != ADConfigResources.Yes)
                                    {
                                        ddl.Enabled = false;
                                    }
                                }
                            }
                            else if (fieldControlType == "Image")
                            {
                                if (control is FileUpload)
                                {
                                    // The preview image is updated, not the upload control. When
                                    // the attribute has a value the image's src points at
                                    // ADImage.aspx; otherwise the image is hidden.
                                    Control ctrl = FindControl("imgValue_" + CurrentFieldset + "_" + dr["PropertyName"].ToString());

                                    if (ctrl != null && ctrl is System.Web.UI.WebControls.Image)
                                    {
                                        System.Web.UI.WebControls.Image img = ctrl as System.Web.UI.WebControls.Image;

                                        if (newUser.Properties.Contains(dr["PropertyName"].ToString()) && newUser.Properties[dr["PropertyName"].ToString()].Value != null)
                                        {
                                            Control parent = this.Parent;
                                            string storageKey = string.Empty;
                                            string url = HttpContext.Current.Request.Url.OriginalString;

                                            // Walks up the control tree to the nearest
                                            // ADConfigWebPart to read its StorageKey. Outside such
                                            // a part, wpid stays empty.
                                            while (parent != null)
                                            {
                                                if (parent is ADConfigWebPart)
                                                {
                                                    storageKey = (parent as ADConfigWebPart).StorageKey.ToString();
                                                    break;
                                                }
                                                parent = parent.Parent;
                                            }

                                            // The query carries purl as the current page URL, wpid
                                            // as the storage key, pn as the property name, cus as
                                            // the edited account and wpt as the fixed value us.
                                            // The values are inserted as they are.
                                            string src = String.Format("{0}/_layouts/15/ADConfigFeature/ADImage.aspx?purl={1}&wpid={2}&pn={3}&cus={4}&wpt=us",
                                                SPContext.Current.Web.Url, url, storageKey, dr["PropertyName"].ToString(), CurrentUser);

                                            img.Visible = true;
                                            img.Attributes.Add("src", src);
                                        }
                                        else
                                        {
                                            img.Visible = false; 
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        lbMessage.ForeColor = Color.Red;
                        lbMessage.Text = exc.Message;
                        TraceHelper.TraceMessage(exc.ToString());
                        lbMessage.Font.Size = FontUnit.Empty;
                        lbMessage.Visible = true;
                        DisplayTabsPanel(false);
                    }
                }
            }            
        }

        /// <summary>
        /// Searches the four tab panels in the order General, AboutMe, Organization,
        /// ContactInformation and returns the first control with the given ID, or null. All calls
        /// in this class with a single string argument reach this method, so lookups are confined
        /// to the tab panels.
        /// </summary>
        private Control FindControl(string controlId)
        {
            Control ctrl = null;
            ctrl = GeneralPanel.FindControl(controlId);
            if (ctrl == null)
            {
                ctrl = AboutMePanel.FindControl(controlId);
                if (ctrl == null)
                {
                    ctrl = OrganizationPanel.FindControl(controlId);
                    if (ctrl == null)
                    {
                        ctrl = ContactInformationPanel.FindControl(controlId);
                    }
                }
            }

            return ctrl;
        }

        /// <summary>
        /// Rebuilds tvUsers from the directory in two passes. The first lists all person users and
        /// puts those not directly inside an OU under a Users root node. The second lists OUs and,
        /// through CheckOUConstraints and CreateOUUserTree, adds a subtree per top-level OU, or
        /// only for the OU matching OrganizationUnitPath. Empty root or OU nodes are left out.
        /// </summary>
        private void FillInData(DataTable fields)
        {
            StringBuilder sb = new StringBuilder();
            sb = sb.Append("(&(objectCategory=Person)(objectClass=user)");
            if (!ShowInactiveUsers)
            {
                // Excludes accounts whose UserAccountControl has bit 2 set, the same bit the code
                // below labels Inactive User, by means of the directory's bitwise-AND matching
                // rule.
                sb = sb.Append("(!(UserAccountControl:1.2.840.113556.1.4.803:=2))");
            }                
            sb = sb.Append(")");
            
            DirectorySearcher ds = InitializeDirectorySearcher(sb.ToString());
            if (ds != null)
            {
                tvUsers.Nodes.Clear();                
                TreeNode tnWholeUserTree = new TreeNode("&nbsp;Users");
                tnWholeUserTree.NavigateUrl = "javascript:void(0);";
                tnWholeUserTree.ImageUrl = SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/folder.png";
                try
                {
                    using (SearchResultCollection results = ds.FindAll())
                    foreach (SearchResult sr in results)
                    {
                        DirectoryEntry foundEntry = sr.GetDirectoryEntry();

                        // Search text filter: a user is kept when any field marked AllowSearch has
                        // a value whose text contains the trimmed search text, ignoring case. For
                        // example, the text plan matches a department value of Planning.
                        if (tbSearchString.Text.Trim().Length > 0)
                        {
                            bool flag = false;
                            foreach (System.Data.DataRow dr in fields.Rows)
                            {
                                if (dr["AllowSearch"].ToString() == ADConfigResources.Yes)
                                {
                                    string propName = dr["PropertyName"].ToString();

                                    if (foundEntry.Properties.Contains(propName) && foundEntry.Properties[propName].Value.ToString().IndexOf(tbSearchString.Text.Trim(), StringComparison.InvariantCultureIgnoreCase) >= 0)
                                    {
                                        flag = true;
                                        break;
                                    }
                                }
                            }
                            if (!flag)
                            {
                                continue;
                            }
                        }

                        // OU path filter: every name separated by backslashes must appear as
                        // OU=name in the distinguishedName, ignoring case and in any order. With
                        // the path Sales\East, CN=U,OU=East,OU=Sales,DC=x passes. Because this is
                        // a substring test, OU=Eastern also satisfies East.
                        if (!string.IsNullOrEmpty(OrganizationUnitPath) && OrganizationUnitPath.Trim().Length > 0)
                        {
                            bool flag = true;
                            string[] nodeNames = OrganizationUnitPath.Trim().Split('\\');
                            if (nodeNames == null || nodeNames.Length == 0)
                            {
                                continue;
                            }
                            foreach (string nodeName in nodeNames)
                            {
                                if (!foundEntry.Properties.Contains("distinguishedName"))
                                {
                                    flag = false;
                                    break;
                                }
                                if (foundEntry.Properties["distinguishedName"].Value.ToString().IndexOf("OU=" + nodeName, StringComparison.InvariantCultureIgnoreCase) < 0)
                                {
                                    flag = false;
                                    break;
                                }
                            }
                            if (!flag)
                            {
                                continue;
                            }
                        }

                        // Users whose parent is an OU are left to the OU pass, so they appear
                        // once, inside their OU. All others go under the Users root node here.
                        if (foundEntry.Parent == null || foundEntry.Parent.SchemaClassName != "organizationalUnit")
                        {
                            string displayName = null;
                            if (foundEntry.Properties.Contains("name") && foundEntry.Properties["name"].Value != null)
                            {
                                displayName = foundEntry.Properties["name"].Value.ToString();
                            }
                            if (string.IsNullOrEmpty(displayName) && foundEntry.Properties.Contains("displayName") && foundEntry.Properties["displayName"].Value != null)
                            {
                                displayName = foundEntry.Properties["displayName"].Value.ToString();
                            }
                            // The node text prefers name, then displayName, then sAMAccountName.
                            // The node value is always the sAMAccountName, which selection,
                            // FillControlsData and CurrentUser rely on.
                            TreeNode tn = new TreeNode("&nbsp;" + (!string.IsNullOrEmpty(displayName) ? displayName : foundEntry.Properties["sAMAccountName"].Value.ToString()), foundEntry.Properties["sAMAccountName"].Value.ToString());
                            tn.ImageUrl = SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/user.png";
                            tn.ImageToolTip = "User";
                            // Disabled accounts still arrive here when ShowInactiveUsers is true,
                            // and they get the inactive icon and tooltip; otherwise they are
                            // skipped.
                            if (foundEntry.Properties["UserAccountControl"] != null && foundEntry.Properties["UserAccountControl"].Value != null && (Convert.ToInt32(foundEntry.Properties["UserAccountControl"].Value) & 2) > 0)
                            {
                                if (!ShowInactiveUsers)
                                {
                                    continue;
                                }
                                tn.ImageUrl = SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/user-inactive.png";
                                tn.ImageToolTip = "Inactive User";
                            }
                            tnWholeUserTree.ChildNodes.Add(tn);
                        }
                    }
                }
                catch (Exception exc)
                {
                    lbMessage.ForeColor = Color.Red;
                    lbMessage.Text = exc.Message;
                    TraceHelper.TraceMessage(exc.ToString());
                    lbMessage.Visible = true;
                    lbMessage.Font.Size = FontUnit.Empty;
                    DisplayTabsPanel(false);
                }
                // The Users root is added only when it received at least one user.
                if (tnWholeUserTree.ChildNodes != null && tnWholeUserTree.ChildNodes.Count > 0)
                {
                    tvUsers.Nodes.Add(tnWholeUserTree);
                }
            }

            sb = new StringBuilder();
            sb = sb.Append("(&(objectClass=organizationalUnit)"); 
            sb = sb.Append(")");
            ds = InitializeDirectorySearcher(sb.ToString());
            if (ds != null)
            {
                try
                {
                    using (SearchResultCollection results = ds.FindAll())
                    foreach (SearchResult sr in results)
                    {
                        DirectoryEntry foundEntry = sr.GetDirectoryEntry();
                        bool flag = false;

                        // flag starts false for each OU and is set by CheckOUConstraints when the
                        // OU matches OrganizationUnitPath. The loop then stops after that OU, so
                        // only the first match in result order is shown.
                        if (CheckOUConstraints(foundEntry, ref flag))
                        {
                            if (foundEntry.Children != null)
                            {
                                // OU nodes link to javascript:void(0), so clicking one never
                                // selects it; only the user nodes below post back.
                                TreeNode tn = new TreeNode("&nbsp;" + foundEntry.Properties["name"].Value.ToString());
                                tn.NavigateUrl = "javascript:void(0);";
                                tn.ImageUrl = SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/ou.png";
                                tn.ImageToolTip = "Organizational Unit";
                                CreateOUUserTree(tn, foundEntry, fields);
                                if (tn.ChildNodes != null && tn.ChildNodes.Count > 0)
                                {
                                    tvUsers.Nodes.Add(tn);
                                }
                            }
                            if (flag)//if constraint OU has been found
                            {
                                break;
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    lbMessage.ForeColor = Color.Red;
                    lbMessage.Text = exc.ToString();
                    TraceHelper.TraceMessage(exc.ToString());
                    lbMessage.Visible = true;
                    lbMessage.Font.Size = FontUnit.Empty;
                    DisplayTabsPanel(false);
                }
            }
        }

        /// <summary>
        /// Recursively fills parentNode with the users and sub-OUs directly under OUEntry. Users
        /// pass the same search text and OU path filters as in FillInData. A sub-OU is attached
        /// only when its own subtree ended up non-empty, so branches without matching users
        /// disappear. Children of any other object class are ignored.
        /// </summary>
        private void CreateOUUserTree(TreeNode parentNode, DirectoryEntry OUEntry, DataTable fields)
        {
            if (OUEntry.Children != null)
            {
                foreach (DirectoryEntry de in OUEntry.Children)
                {
                    if (de.SchemaClassName == "user")
                    {
                        if (tbSearchString.Text.Trim().Length > 0)
                        {
                            bool flag = false;
                            foreach (System.Data.DataRow dr in fields.Rows)
                            {
                                if (dr["AllowSearch"].ToString() == ADConfigResources.Yes)
                                {
                                    string propName = dr["PropertyName"].ToString();

                                    if (de.Properties.Contains(propName) && de.Properties[propName].Value.ToString().IndexOf(tbSearchString.Text.Trim(), StringComparison.InvariantCultureIgnoreCase) >= 0)
                                    {
                                        flag = true;
                                        break;
                                    }
                                }
                            }
                            if (!flag)
                            {
                                continue;
                            }
                        }

                        if (!string.IsNullOrEmpty(OrganizationUnitPath) && OrganizationUnitPath.Trim().Length > 0)
                        {
                            bool flag = true;
                            string[] nodeNames = OrganizationUnitPath.Trim().Split('\\');
                            if (nodeNames == null || nodeNames.Length == 0)
                            {
                                continue;
                            }
                            foreach (string nodeName in nodeNames)
                            {
                                if (!de.Properties.Contains("distinguishedName"))
                                {
                                    flag = false;
                                    break;
                                }
                                if (de.Properties["distinguishedName"].Value.ToString().IndexOf("OU=" + nodeName, StringComparison.InvariantCultureIgnoreCase) < 0)
                                {
                                    flag = false;
                                    break;
                                }
                            }
                            if (!flag)
                            {
                                continue;
                            }
                        }

                        {
                            string displayName = null;
                            if (de.Properties.Contains("name") && de.Properties["name"].Value != null)
                            {
                                displayName = de.Properties["name"].Value.ToString();
                            }

                            if (string.IsNullOrEmpty(displayName) && de.Properties.Contains("displayName") && de.Properties["displayName"].Value != null)
                            {
                                displayName = de.Properties["displayName"].Value.ToString();
                            }
                            TreeNode tn = new TreeNode("&nbsp;" + (!string.IsNullOrEmpty(displayName) ? displayName : de.Properties["sAMAccountName"].Value.ToString()), de.Properties["sAMAccountName"].Value.ToString());
                            // An empty NavigateUrl makes the node post back on click and raise
                            // SelectedNodeChanged.
                            tn.NavigateUrl = string.Empty;
                            tn.ImageUrl = SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/user.png";
                            tn.ImageToolTip = "User";
                            if (de.Properties["UserAccountControl"] != null && de.Properties["UserAccountControl"].Value != null && (Convert.ToInt32(de.Properties["UserAccountControl"].Value) & 2) > 0)
                            {
                                if (!ShowInactiveUsers)
                                {
                                    continue;
                                }
                                tn.ImageUrl = SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/user-inactive.png";
                                tn.ImageToolTip = "Inactive User";
                            }
                            parentNode.ChildNodes.Add(tn);
                        }
                    }
                    // A sub-OU recurses before it is attached, so it is kept only when something
                    // below it survived the filters.
                    if (de.SchemaClassName == "organizationalUnit")
                    {
                        TreeNode tn = new TreeNode("&nbsp;" + de.Properties["name"].Value.ToString());
                        tn.NavigateUrl = "javascript:void(0);";
                        tn.ImageUrl = SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/ou.png";
                        tn.ImageToolTip = "Organizational Unit";
                        CreateOUUserTree(tn, de, fields);
                        if (tn.ChildNodes != null && tn.ChildNodes.Count > 0)
                        {
                            parentNode.ChildNodes.Add(tn);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether an OU becomes a top-level tree node. Without OrganizationUnitPath it
        /// accepts only OUs whose parent is not an OU. With a path it accepts only OUs whose
        /// distinguishedName contains OU=name for every part, and sets flag. For Sales\East,
        /// OU=East,OU=Sales,DC=x is accepted and OU=Sales,DC=x is rejected. A null entry or a
        /// non-OU returns false.
        /// </summary>
        private bool CheckOUConstraints(DirectoryEntry OUEntry, ref bool flag)
        {
            bool accessGranted = false;

            if (OUEntry != null)
            {
                if (OUEntry.SchemaClassName == "organizationalUnit")
                {
                    accessGranted = true;

                    if (OUEntry.Parent != null && OUEntry.Parent.SchemaClassName == "organizationalUnit")
                    {
                        accessGranted = false;
                    }

                    if (!string.IsNullOrEmpty(OrganizationUnitPath) && OrganizationUnitPath.Trim().Length > 0)
                    {
                        bool larger = true;
                        string[] OUMembers = OrganizationUnitPath.Trim().Split('\\');

                        if (OUMembers != null && OUMembers.Length != 0)
                        {
                            accessGranted = false;

                            foreach (string ouName in OUMembers)
                            {
                                if (!OUEntry.Properties.Contains("distinguishedName"))
                                {
                                    larger = false;
                                    break;
                                }

                                if (OUEntry.Properties["distinguishedName"].Value.ToString().IndexOf("OU=" + ouName, StringComparison.InvariantCultureIgnoreCase) < 0)
                                {
                                    larger = false;
                                    break;
                                }
                            }
                        }

                        if (larger)
                        {
                            accessGranted = larger;

                            if (!flag)
                            {
                                flag = true;
                            }                            
                        }
                    }
                }
                else
                {
                    accessGranted = false;
                }
            }
            return accessGranted;
        }

        /// <summary>
        /// Fills both user views: the tree through FillInData and the dlUsers list from a second
        /// search sorted by display name. Both hidden fields are cleared first, so no earlier
        /// search result lingers. If the signed-in login contains @ or \, the account part is
        /// matched against the list, and the matching user is selected and loaded.
        /// </summary>
        public void BindUsers()
        {
            hfFoundUsers.Value = "";
            hfClickedUser.Value = "";
            DataTable fields = FieldDefinitionManager.GetFieldDefinitions(CurrentFieldset);
            // Only a null table triggers the fallback to the default fieldset here;
            // CreateTabPanelsChildControl also falls back on an empty table.
            if (fields == null)
            {
                CurrentFieldset = ADConfigResources.DefaultFieldsetName;
                fields = FieldDefinitionManager.GetFieldDefinitions(CurrentFieldset);
            }

            FillInData(fields);

            DataTable users = new DataTable();
            users.Columns.Add("DisplayName", typeof(String));
            users.Columns.Add("objectGUID", typeof(String));
            users.Columns.Add("sAMAccountName", typeof(String));
            DataView dv;
            
            // With an OU path, a user joins the list only when its distinguishedName contains
            // every OU=name part; without one, any user passing the search text filter joins. In
            // both cases, users without a displayName are left out.
            if (!string.IsNullOrEmpty(OrganizationUnitPath) && OrganizationUnitPath.Trim().Length > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb = sb.Append("(&(objectCategory=Person)(objectClass=user)");
                if (!ShowInactiveUsers)
                {
                    sb = sb.Append("(!(UserAccountControl:1.2.840.113556.1.4.803:=2))");
                }
                sb = sb.Append(")");

                DirectorySearcher ds = InitializeDirectorySearcher(sb.ToString());
                if (ds != null)
                {
                    try
                    {
                        using (SearchResultCollection results = ds.FindAll())
                        foreach (SearchResult sr in results)
                        {
                            DirectoryEntry de = sr.GetDirectoryEntry();
                            if (tbSearchString.Text.Trim().Length > 0)
                            {
                                bool flag = false;
                                foreach (System.Data.DataRow dr in fields.Rows)
                                {
                                    if (dr["AllowSearch"].ToString() == ADConfigResources.Yes)
                                    {
                                        string propName = dr["PropertyName"].ToString();

                                        if (de.Properties.Contains(propName) && de.Properties[propName].Value.ToString().IndexOf(tbSearchString.Text.Trim(), StringComparison.InvariantCultureIgnoreCase) >= 0)
                                        {
                                            flag = true;
                                            break;
                                        }
                                    }
                                }
                                if (!flag)
                                {
                                    continue;
                                }
                            }

                            {
                                bool flag = true;
                                string[] nodeNames = OrganizationUnitPath.Trim().Split('\\');
                                if (nodeNames == null || nodeNames.Length == 0)
                                {
                                    continue;
                                }
                                foreach (string nodeName in nodeNames)
                                {
                                    if (!de.Properties.Contains("distinguishedName"))
                                    {
                                        flag = false;
                                        break;
                                    }
                                    if (de.Properties["distinguishedName"].Value.ToString().IndexOf("OU=" + nodeName, StringComparison.InvariantCultureIgnoreCase) < 0)
                                    {
                                        flag = false;
                                        break;
                                    }
                                }

                                if (flag && de.Properties.Contains("displayName"))
                                {
                                    DataRow newRow = users.NewRow();
                                    newRow["DisplayName"] = de.Properties["displayName"].Value.ToString();
                                    if (de.Properties.Contains("objectGUID"))
                                    {
                                        newRow["objectGUID"] = de.Properties["objectGUID"].Value.ToString();
                                    }
                                    if (de.Properties.Contains("sAMAccountName"))
                                    {
                                        newRow["sAMAccountName"] = de.Properties["sAMAccountName"].Value.ToString();
                                    }

                                    users.Rows.Add(newRow);
                                }
                            }
                        }
                        users.AcceptChanges();
                    }
                    catch (Exception exc)
                    {
                        lbMessage.ForeColor = Color.Red;
                        lbMessage.Text = exc.Message;
                        TraceHelper.TraceMessage(exc.ToString());
                        lbMessage.Visible = true;
                        lbMessage.Font.Size = FontUnit.Empty;
                        DisplayTabsPanel(false);
                    }
                }
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                sb = sb.Append("(&(objectCategory=Person)(objectClass=user)");
                if (!ShowInactiveUsers)
                {
                    sb = sb.Append("(!(UserAccountControl:1.2.840.113556.1.4.803:=2))");
                }
                sb = sb.Append(")");

                DirectorySearcher ds = InitializeDirectorySearcher(sb.ToString());
                if (ds != null)
                {
                    try
                    {
                        using (SearchResultCollection results = ds.FindAll())
                        foreach (SearchResult sr in results)
                        {
                            DirectoryEntry foundEntry = sr.GetDirectoryEntry();
                            if (tbSearchString.Text.Trim().Length > 0)
                            {
                                bool flag = false;
                                foreach (DataRow dr in fields.Rows)
                                {
                                    if (dr["AllowSearch"].ToString() == ADConfigResources.Yes)
                                    {
                                        string propName = dr["PropertyName"].ToString();

                                        if (foundEntry.Properties.Contains(propName) && foundEntry.Properties[propName].Value.ToString().IndexOf(tbSearchString.Text.Trim(), StringComparison.InvariantCultureIgnoreCase) >= 0)
                                        {
                                            flag = true;
                                            break;
                                        }
                                    }
                                }
                                if (!flag)
                                {
                                    continue;
                                }
                            }
                            if (foundEntry.Properties.Contains("displayName"))
                            {
                                DataRow newRow = users.NewRow();
                                newRow["DisplayName"] = foundEntry.Properties["displayName"].Value.ToString();
                                if (foundEntry.Properties.Contains("objectGUID"))
                                {
                                    newRow["objectGUID"] = foundEntry.Properties["objectGUID"].Value.ToString();
                                }
                                if (foundEntry.Properties.Contains("sAMAccountName"))
                                {
                                    newRow["sAMAccountName"] = foundEntry.Properties["sAMAccountName"].Value.ToString();
                                }

                                users.Rows.Add(newRow);
                            }
                        }
                        users.AcceptChanges();
                    }
                    catch (Exception exc)
                    {
                        lbMessage.ForeColor = Color.Red;
                        lbMessage.Text = exc.Message;
                        TraceHelper.TraceMessage(exc.ToString());
                        lbMessage.Visible = true;
                        lbMessage.Font.Size = FontUnit.Empty;
                        DisplayTabsPanel(false);
                    }
                }
            }
            // The DataView sorts the rows by DisplayName for binding without running another
            // search.
            dv = new DataView(users);
            dv.Sort = "DisplayName";
            dlUsers.DataSource = dv;
            dlUsers.DataBind();
            IsBound = true;

            SPUser currentUser = SPContext.Current.Web.CurrentUser;
            if (currentUser != null)
            {
                if (currentUser.LoginName.IndexOf('@') >= 0 || currentUser.LoginName.IndexOf('\\') >= 0)
                {
                    string userAccountName = "";
                    if (currentUser.LoginName.IndexOf('@') >= 0)
                    {
                        userAccountName = currentUser.LoginName.Substring(0, currentUser.LoginName.IndexOf('@'));
                    }

                    if (currentUser.LoginName.IndexOf('\\') >= 0)
                    {
                        userAccountName = currentUser.LoginName.Substring(currentUser.LoginName.IndexOf('\\') + 1);
                    }

                    if (userAccountName.Length > 0)
                    {
                        foreach (DataListItem li in dlUsers.Items)
                        {
                            // Each list item must contain a LinkButton with ID lbUser whose
                            // CommandArgument is the account name. The first case-insensitive
                            // match becomes CurrentUser and is loaded.
                            LinkButton lb = li.FindControl("lbUser") as LinkButton;
                            if (string.Compare(lb.CommandArgument, userAccountName, true) == 0)
                            {
                                CurrentUser = lb.CommandArgument;
                                FillTabData();
                                DisplayTabsPanel(true);
                                dlUsers.SelectedIndex = li.ItemIndex;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one labelled input row per field definition and sorts the rows into four tables
        /// by TabName. Each non-empty table is attached to its panel, and only tabs with rows are
        /// shown. Control IDs follow prefix_&lt;fieldset&gt;_&lt;property&gt;, which FillTabData,
        /// btnSave_Click and FindControl rely on. Finally CurrentTab is moved to a visible tab when
        /// the stored one has no fields.
        /// </summary>
        private void CreateTabPanelsChildControl()
        {
            DataTable fields = FieldDefinitionManager.GetFieldDefinitions(CurrentFieldset);
            if (fields == null || fields.Rows.Count == 0)
            {
                CurrentFieldset = ADConfigResources.DefaultFieldsetName;
                fields = FieldDefinitionManager.GetFieldDefinitions(CurrentFieldset);
            }

            HtmlTable generalTable = new HtmlTable();
            generalTable.CellPadding = 5;
            generalTable.CellSpacing = 0;
            generalTable.Attributes.Add("class", "ms-formtable");
            generalTable.Width = "610px";

            HtmlTable aboutMeTable = new HtmlTable();
            aboutMeTable.CellPadding = 5;
            aboutMeTable.CellSpacing = 0;
            aboutMeTable.Attributes.Add("class", "ms-formtable");
            aboutMeTable.Width = "610px";

            HtmlTable contactTable = new HtmlTable();
            contactTable.CellPadding = 5;
            contactTable.CellSpacing = 0;
            contactTable.Attributes.Add("class", "ms-formtable");
            contactTable.Width = "610px";

            HtmlTable organizationTable = new HtmlTable();
            organizationTable.CellPadding = 5;
            organizationTable.CellSpacing = 0;
            organizationTable.Attributes.Add("class", "ms-formtable");
            organizationTable.Width = "610px";
            
            HtmlTableRow tr = null;
            HtmlTableCell nameCell = null;
            HtmlTableCell valueCell = null;

            foreach (DataRow dr in fields.Rows)
            {
                string rule = "";
                if (dr["FieldFormat"] != null)
                {
                    rule = dr["FieldFormat"].ToString();
                }
                string ruleComment = "";
                System.Web.UI.WebControls.Image imageControl = null;
                CheckBox cb = null;
                // The label cell shows the Title and, when the field names a format, that format's
                // FieldFormatComment as help text written as HTML.
                if (rule.Length > 0)
                {
                    SPListItem ruleItem = FieldDefinitionManager.FindFieldFormat(rule);
                    if (ruleItem != null)
                    {
                        if (ruleItem["FieldFormatComment"] != null)
                        {
                            ruleComment = ruleItem["FieldFormatComment"].ToString();
                        }
                    }
                }
                bool allowEmpty = dr["AllowEmptyValues"].ToString() == ADConfigResources.Yes;
                bool allowMultiple = dr["AllowMultipleValues"].ToString() == ADConfigResources.Yes;
                bool isLookup = dr["IsLookup"].ToString() == ADConfigResources.Yes;
                string lookupValues = "";
                if (dr["LookupValues"] != null)
                {
                    lookupValues = dr["LookupValues"].ToString();
                }
                int maxValueLength = 0;
                if (dr["MaxValueLength"] != null && dr["MaxValueLength"].ToString().Length > 0)
                {
                    maxValueLength = int.Parse(dr["MaxValueLength"].ToString());
                }

                string fieldControlType = null;
                if (dr["FieldType"] != null && !string.IsNullOrEmpty(dr["FieldType"].ToString()))
                {
                    fieldControlType = dr["FieldType"].ToString();
                }

                tr = new HtmlTableRow();
                nameCell = new HtmlTableCell();
                nameCell.Attributes.Add("class", "ms-formlabel");
                valueCell = new HtmlTableCell();
                valueCell.Attributes.Add("class", "ms-formbody");

                Label fieldNameLabel = new Label();
                fieldNameLabel.Text = dr["Title"].ToString();

                nameCell.Controls.Add(fieldNameLabel);
                if (ruleComment.Length > 0)
                {
                    HtmlGenericControl comment = new HtmlGenericControl("DIV");
                    comment.Attributes.Add("class", "ms-descriptiontext");
                    comment.Attributes.CssStyle.Add(HtmlTextWriterStyle.FontWeight, "normal");
                    comment.InnerHtml = ruleComment;
                    nameCell.Controls.Add(comment);
                }

                Control ctrl = null;

                // Setting RenderingCompatibility to 3.5 makes the text boxes and drop-downs render
                // with the ASP.NET 3.5 markup rules.
                Version vs = new Version(3, 5, 0);

                if (string.IsNullOrEmpty(fieldControlType) || fieldControlType == "String")
                {
                    // A lookup String field becomes a drop-down filled from LookupValues split on
                    // LookupValueDelimiter. When empty values are allowed, a None item with an
                    // empty value goes first, and btnSave_Click treats it as clearing. Other
                    // String fields get a text box limited to MaxValueLength when that is
                    // positive, and multi-line at 50px when several values are allowed.
                    if (isLookup)
                    {
                        DropDownList ddListControl = new DropDownList();
                        if (lookupValues.Length > 0)
                        {
                            ddListControl.Items.Clear();
                            foreach (string val in lookupValues.Split(new string[] { LookupValueDelimiter }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                ddListControl.Items.Add(new ListItem(val, val));
                            }
                            ddListControl.Attributes.Add("class", "ms-long");
                            ddListControl.RenderingCompatibility = vs;
                        }

                        if (dr["AllowEdit"].ToString() != ADConfigResources.Yes)
                        {
                            ddListControl.Enabled = false;
                        }

                        if (allowEmpty)
                        {
                            ddListControl.Items.Insert(0, new ListItem(LicenseHelper.GetLocalizedResource("None"), ""));
                        }

                        ctrl = ddListControl;
                    }
                    else
                    {
                        TextBox tbControl = new TextBox();
                        tbControl.Attributes.Add("class", "ms-long");
                        tbControl.RenderingCompatibility = vs;
                        if (dr["AllowEdit"].ToString() != ADConfigResources.Yes)
                        {
                            tbControl.Enabled = false;
                        }

                        if (maxValueLength > 0)
                        {
                            tbControl.MaxLength = maxValueLength;
                        }

                        if (allowMultiple)
                        {
                            tbControl.TextMode = TextBoxMode.MultiLine;
                            tbControl.Height = Unit.Pixel(50);
                        }

                        ctrl = tbControl;
                    }
                }
                else if (fieldControlType == "Integer")
                {
                    // Integer fields use a plain single-line text box; range and format checks
                    // happen only on save.
                    TextBox tbControl = new TextBox();
                    tbControl.Attributes.Add("class", "ms-long");
                    tbControl.RenderingCompatibility = vs;
                    if (dr["AllowEdit"].ToString() != ADConfigResources.Yes)
                    {
                        tbControl.Enabled = false;
                    }
                    ctrl = tbControl;
                }
                else if (fieldControlType == "Boolean")
                {
                    CheckBox cbControl = new CheckBox();
                    if (dr["AllowEdit"].ToString() != ADConfigResources.Yes)
                    {
                        cbControl.Enabled = false;
                    }

                    ctrl = cbControl;
                }
                else if (fieldControlType == "Person")
                {
                    DropDownList ddListControl = new DropDownList();

                    ddListControl.Attributes.Add("class", "ms-long");
                    ddListControl.RenderingCompatibility = vs;

                    // Person choices come from the cached PersonCacheKey text when it is present
                    // and not the empty marker. Entries take the form
                    // displayName~distinguishedName, each ending in #, so
                    // "A~CN=A,DC=x#B~CN=B,DC=x#" gives the items A and B with their DNs as values.
                    if (dr["Persons"] != null && !string.IsNullOrEmpty(dr["Persons"].ToString()))
                    {
                        if (!string.IsNullOrWhiteSpace(dr[FieldDefinitionManager.PersonCacheKey].ToString()) && dr[FieldDefinitionManager.PersonCacheKey].ToString() != FieldDefinitionManager.EmptyValueMarker)
                        {
                            foreach (string s in dr[FieldDefinitionManager.PersonCacheKey].ToString().Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                try
                                {
                                    var v = s.Split(new[] { '~' });
                                    // Using First and Last of the ~ split means a piece without ~
                                    // uses the same text for both label and value.
                                    ddListControl.Items.Add(new ListItem(v.First(), v.Last()));
                                }
                                catch (Exception exc)
                                {
                                    TraceHelper.TraceMessage(exc.ToString());
                                }
                            }
                        }
                        else
                        {
                            string persons = string.Empty;
                            // Otherwise each account in Persons, separated by semicolon, comma or
                            // line breaks, is looked up in the directory. Accounts that are not
                            // found or lack a displayName are skipped without a message. The list
                            // built this way is then written to the cache by the row's ID unless
                            // the cache cell holds the empty marker.
                            string[] samAccountNames = dr["Persons"].ToString().Split(new char[] { ';', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            if (samAccountNames != null && samAccountNames.Length > 0)
                            {
                                try
                                {
                                    foreach (string accountName in samAccountNames)
                                    {
                                        try
                                        {
                                            DirectorySearcher ds = InitializeDirectorySearcher("(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(accountName) + "))");
                                            if (ds != null)
                                            {
                                                SearchResult sr = ds.FindOne();
                                                if (sr != null)
                                                {
                                                    using (DirectoryEntry user = sr.GetDirectoryEntry())
                                                    {
                                                        if (user != null)
                                                        {
                                                            try
                                                            {
                                                                if (user.Properties["displayName"] != null && user.Properties["displayName"].Value != null)
                                                                {
                                                                    ddListControl.Items.Add(new ListItem(user.Properties["displayName"].Value.ToString(), user.Properties["distinguishedName"].Value.ToString()));
                                                                    persons += user.Properties["displayName"].Value.ToString() + "~" + user.Properties["distinguishedName"].Value.ToString() + "#";
                                                                }
                                                            }
                                                            catch
                                                            {

                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch
                                        {

                                        }

                                    }
                                }
                                catch (Exception exc)
                                {
                                    TraceHelper.TraceMessage(exc.ToString());
                                }
                            }

                            if (dr[FieldDefinitionManager.PersonCacheKey].ToString() != FieldDefinitionManager.EmptyValueMarker)
                            {
                                FieldDefinitionManager.SetPersonCacheElevated(int.Parse(dr["ID"].ToString()), persons);
                            }
                        }
                    }

                    // The blank Person item has the value 0, which btnSave_Click reads as no
                    // selection.
                    if (allowEmpty)
                    {
                        ddListControl.Items.Insert(0, new ListItem((""), "0"));
                    }

                    if (dr["AllowEdit"].ToString() != ADConfigResources.Yes)
                    {
                        ddListControl.Enabled = false;
                    }

                    ctrl = ddListControl;
                }
                else if (fieldControlType == "DateTime")
                {
                    DateTimeControl dtControl = new DateTimeControl();

                    if (dr["DateOnly"] != null && !string.IsNullOrEmpty(dr["DateOnly"].ToString()))
                    {
                        // DateOnly is switched on only when the cell text is exactly 1.
                        dtControl.DateOnly = dr["DateOnly"].ToString() == "1";
                    }

                    if (dr["AllowEdit"].ToString() != ADConfigResources.Yes)
                    {
                        dtControl.Enabled = false;
                    }

                    ctrl = dtControl;
                }
                else if (fieldControlType == "Image")
                {
                    // Image fields render an upload control, a Clear checkbox with the cbValue_
                    // prefix and a preview image with the imgValue_ prefix, which FillTabData
                    // points at the stored picture.
                    cb = new CheckBox();
                    cb.Text = LicenseHelper.GetLocalizedResource("ClearImage");
                    cb.Checked = false;
                    cb.ID = "cbValue_" + CurrentFieldset + "_" + dr["PropertyName"].ToString();

                    FileUpload uploadCtrl = new FileUpload();

                    if (dr["AllowEdit"].ToString() != ADConfigResources.Yes)
                    {
                        uploadCtrl.Enabled = false;
                    }

                    ctrl = uploadCtrl;

                    imageControl = new System.Web.UI.WebControls.Image();
                    imageControl.ID = "imgValue_" + CurrentFieldset + "_" + dr["PropertyName"].ToString();
                }

                ctrl.ID = "tbValue_" + CurrentFieldset + "_" + dr["PropertyName"].ToString();

                // Fields whose AllowView is No are built but never attached, so FindControl cannot
                // find them later. Any other AllowView text, even an empty one, shows the field. A
                // TabName matching none of the four choices also leaves the row out.
                if (!(dr["AllowView"].ToString() == ADConfigResources.No))
                {
                    valueCell.Controls.Add(ctrl);

                    if (cb != null)
                    {
                        valueCell.Controls.Add(new Literal { Text = "<br/>" });
                        valueCell.Controls.Add(cb);
                    }

                    if (imageControl != null)
                    {
                        valueCell.Controls.Add(new Literal { Text = "<br/>" });
                        valueCell.Controls.Add(imageControl);
                    }

                    tr.Cells.Add(nameCell);
                    tr.Cells.Add(valueCell);

                    if (dr["TabName"].ToString() == ADConfigResources.ChoiceGeneral)
                    {
                        generalTable.Rows.Add(tr);
                    }
                    if (dr["TabName"].ToString() == ADConfigResources.ChoiceAboutMe)
                    {
                        aboutMeTable.Rows.Add(tr);
                    }
                    if (dr["TabName"].ToString() == ADConfigResources.ChoiceOrganization)
                    {
                        organizationTable.Rows.Add(tr);
                    }
                    if (dr["TabName"].ToString() == ADConfigResources.ChoiceContactInformation)
                    {
                        contactTable.Rows.Add(tr);
                    }
                }
            }

            if (!string.IsNullOrEmpty(CurrentUser))
            {
                FilterPanel.Visible = true;
            }
            else
            {
                FilterPanel.Visible = false;
            }
            // Tabs are shown from row counts taken before the separator rows below are appended,
            // so a tab without fields stays hidden.
            if (generalTable.Rows.Count > 0)
            {
                GeneralPanel.Controls.Add(generalTable);
                DisplayTab(GeneralTab, true);
            }
            else
            {
                DisplayTab(GeneralTab, false);
            }
            if (organizationTable.Rows.Count > 0)
            {
                OrganizationPanel.Controls.Add(organizationTable);
                DisplayTab(OrganizationTab, true);
            }
            else
            {
                DisplayTab(OrganizationTab, false);
            }
            if (contactTable.Rows.Count > 0)
            {
                ContactInformationPanel.Controls.Add(contactTable);
                DisplayTab(ContactInformationTab, true);
            }
            else
            {
                DisplayTab(ContactInformationTab, false);
            }
            if (aboutMeTable.Rows.Count > 0)
            {
                AboutMePanel.Controls.Add(aboutMeTable);
                DisplayTab(AboutMeTab, true);
            }
            else
            {
                DisplayTab(AboutMeTab, false);
            }
            bool isAnyTabVisible = tabAboutMe.Visible || tabGeneral.Visible || tabContactInformation.Visible || tabOrganization.Visible;
            DisplayTabsPanel(isAnyTabVisible);

            // Every table ends with a two-column separator row; tables without fields get one too,
            // but they were never attached.
            tr = new HtmlTableRow();
            nameCell = new HtmlTableCell();
            nameCell.ColSpan = 2;
            nameCell.Attributes.Add("class", "prirador-sectionline");
            nameCell.Style.Add(HtmlTextWriterStyle.Padding, "1px 0 0");
            tr.Controls.Add(nameCell);

            generalTable.Rows.Add(tr);

            tr = new HtmlTableRow();
            nameCell = new HtmlTableCell();
            nameCell.ColSpan = 2;
            nameCell.Attributes.Add("class", "prirador-sectionline");
            nameCell.Style.Add(HtmlTextWriterStyle.Padding, "1px 0 0");
            tr.Controls.Add(nameCell);

            aboutMeTable.Rows.Add(tr);

            tr = new HtmlTableRow();
            nameCell = new HtmlTableCell();
            nameCell.ColSpan = 2;
            tr.Controls.Add(nameCell);
            nameCell.Attributes.Add("class", "prirador-sectionline");
            nameCell.Style.Add(HtmlTextWriterStyle.Padding, "1px 0 0");
            contactTable.Rows.Add(tr);

            tr = new HtmlTableRow();
            nameCell = new HtmlTableCell();
            nameCell.ColSpan = 2;
            tr.Controls.Add(nameCell);
            nameCell.Attributes.Add("class", "prirador-sectionline");
            nameCell.Style.Add(HtmlTextWriterStyle.Padding, "1px 0 0");
            organizationTable.Rows.Add(tr);

            // When the stored CurrentTab has no fields, it moves to the first visible tab in the
            // order General, AboutMe, ContactInformation, Organization, skipping itself. With no
            // visible tab at all, CurrentTab stays as it is.
            if (isAnyTabVisible)
            {

                if (!tabGeneral.Visible && CurrentTab == GeneralTab)
                {
                    if (tabAboutMe.Visible)
                    {
                        CurrentTab = AboutMeTab;
                    }
                    else if (tabContactInformation.Visible)
                    {
                        CurrentTab = ContactInformationTab;
                    }
                    else if (tabOrganization.Visible)
                    {
                        CurrentTab = OrganizationTab;
                    }
                }
                if (!tabAboutMe.Visible && CurrentTab == AboutMeTab)
                {
                    if (tabGeneral.Visible)
                    {
                        CurrentTab = GeneralTab;
                    }
                    else if (tabContactInformation.Visible)
                    {
                        CurrentTab = ContactInformationTab;
                    }
                    else if (tabOrganization.Visible)
                    {
                        CurrentTab = OrganizationTab;
                    }
                }
                if (!tabContactInformation.Visible && CurrentTab == ContactInformationTab)
                {
                    if (tabGeneral.Visible)
                    {
                        CurrentTab = GeneralTab;
                    }
                    else if (tabAboutMe.Visible)
                    {
                        CurrentTab = AboutMeTab;
                    }
                    else if (tabOrganization.Visible)
                    {
                        CurrentTab = OrganizationTab;
                    }
                }
                if (!tabOrganization.Visible && CurrentTab == OrganizationTab)
                {
                    if (tabGeneral.Visible)
                    {
                        CurrentTab = GeneralTab;
                    }
                    else if (tabAboutMe.Visible)
                    {
                        CurrentTab = AboutMeTab;
                    }
                    else if (tabContactInformation.Visible)
                    {
                        CurrentTab = ContactInformationTab;
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides the edit area. Hiding clears the list selection and shows the gray
        /// click-a-user prompt unless another message is already visible. Showing removes only that
        /// gray prompt, keeping red errors and green confirmations, and drops the top padding added
        /// for the prompt.
        /// </summary>
        public void DisplayTabsPanel(bool visible)
        {
            FilterPanel.Visible = visible;
            if (!visible)
            {
                dlUsers.SelectedIndex = -1;
                if (!lbMessage.Visible)
                {
                    lbMessage.ForeColor = Color.Gray;
                    lbMessage.Text = LicenseHelper.GetLocalizedResource("ClickUserMessage");
                    lbMessage.Visible = true;
                    lbMessage.Font.Size = FontUnit.Point(10);
                    tdwpContainer.Attributes.Add("style", "padding-top:40px;");
                }
            }
            else
            {
                if (lbMessage.Visible && lbMessage.ForeColor == Color.Gray)
                {
                    lbMessage.Visible = false;
                    lbMessage.Font.Size = FontUnit.Empty;
                }
                tdwpContainer.Attributes.Remove("style");
            }
        }

        /// <summary>
        /// Sets the visibility of one tab header by its key; unknown keys are ignored.
        /// </summary>
        public void DisplayTab(string tabName, bool visible)
        {
            switch (tabName)
            {
                case GeneralTab:
                    tabGeneral.Visible = visible;
                    break;
                case AboutMeTab:
                    tabAboutMe.Visible = visible;
                    break;
                case ContactInformationTab:
                    tabContactInformation.Visible = visible;
                    break;
                case OrganizationTab:
                    tabOrganization.Visible = visible;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Escapes the characters with meaning in an LDAP filter as a backslash followed by two hex
        /// digits: backslash, *, (, ) and NUL. Null or empty input is returned unchanged. Example:
        /// a*b(c) becomes a\2ab\28c\29, which matches those characters literally instead of acting
        /// as a wildcard or grouping.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Creates a DirectorySearcher for filter at the domain root, with Secure and Sealing
        /// authentication. It uses the stored default login when UseDefaultProfile is set, and
        /// DomainName, AccountName and Password otherwise. It returns null when the default profile
        /// is requested but none is stored, or when building the entry throws. Every caller skips
        /// its directory work on null.
        /// </summary>
        private DirectorySearcher InitializeDirectorySearcher(string filter)
        {
            DefaultLoginInfo dli = ActiveDirectoryConfigSetup.LoadDefaultLoginInfo();

            DirectoryEntry entry = null;
            try
            {
                if (UseDefaultProfile)
                {
                    if (dli != null)
                    {
                        entry = new DirectoryEntry("LDAP://" + dli.DomainName, dli.AccountName, dli.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    entry = new DirectoryEntry("LDAP://" + DomainName, AccountName, Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                }

                // A trial FindOne tests the connection. If it throws, the entry is rebuilt from
                // the same settings and a searcher is still returned, so connection errors surface
                // in the caller's own search and its catch.
                try
                {
                    DirectorySearcher searcher = new DirectorySearcher(entry, filter);
                    searcher.FindOne();
                }
                catch
                {
                    if (UseDefaultProfile)
                    {
                        if (dli != null)
                        {
                            entry = new DirectoryEntry("LDAP://" + dli.DomainName, dli.AccountName, dli.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        entry = new DirectoryEntry("LDAP://" + DomainName, AccountName, Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                    }
                }
            }
            catch (Exception exc)
            {
                TraceHelper.TraceMessage(exc.ToString());
                return null;
            }

            return new DirectorySearcher(entry, filter);
        }

        #region IScriptControl Members

        /// <summary>
        /// Describes the client component for the ScriptManager. SearchSettings goes in as JSON
        /// text; the other properties are client IDs, so the script can find the search box, tree,
        /// list, result container, both hidden fields and both icons. The component ID is this
        /// control's ID plus _UserSearch.
        /// </summary>
        public IEnumerable<ScriptDescriptor> GetScriptDescriptors()
        {
            JavaScriptSerializer jsSerializer = new JavaScriptSerializer();            

            ScriptComponentDescriptor sSearchDescriptor = new ScriptComponentDescriptor("Prirador.SharePoint.ADConfigFeature");
            sSearchDescriptor.ID = this.ID + "_UserSearch";
            sSearchDescriptor.AddProperty("SearchSettings", jsSerializer.Serialize(UsersSearchSettings));
            sSearchDescriptor.AddProperty("InpId", tbSearchString.ClientID);
            sSearchDescriptor.AddProperty("TVId", tvUsers.ClientID);
            sSearchDescriptor.AddProperty("DLId", dlUsers.ClientID);
            sSearchDescriptor.AddProperty("ContId", contDiv.ClientID);
            sSearchDescriptor.AddProperty("HFId", hfClickedUser.ClientID);
            sSearchDescriptor.AddProperty("HFUsersId", hfFoundUsers.ClientID);
            sSearchDescriptor.AddProperty("BSId", imbSearch.ClientID);
            sSearchDescriptor.AddProperty("BTVId", imbTreeView.ClientID);

            return new[] { sSearchDescriptor };
        }

        /// <summary>
        /// Loads the client search script from the layouts folder; ResolveUrl turns the ~ prefix
        /// into a path from the application root.
        /// </summary>
        public IEnumerable<ScriptReference> GetScriptReferences()
        {
            ScriptReference sSearchReference = new ScriptReference(this.ResolveUrl("~/_layouts/15/ADConfigFeature/Scripts/UserSearch.js"));
            
            return new[] { sSearchReference};
        }

        #endregion
    }
}
