/*
 * Lets a user choose the site and list whose workflows a sibling WorkflowList control shows,
 * filling two drop-downs according to a saved web part configuration or to where the page sits. On
 * first load the control finds the WorkflowList by ID and reads a serialized WPConfig from its
 * parent WorkflowMonitorWebPart. Without that config, it infers the scope from the query string
 * and the current web, and the scope decides which Bind method fills the drop-downs. Changing the
 * site rebinds the list drop-down, and the search button turns the current selections into a
 * WPConfig that the WorkflowList uses to rebind its grid. Refresh clears both drop-downs and
 * repeats the binding.
 */
namespace Prirador.SharePoint.WorkflowMonitor
{
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Security;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.WebPartPages;
    using Prirador.SharePoint.Helpers;
    using Prirador.SharePoint.WorkflowMonitor.GridViewHelper;
    using Prirador.SharePoint.WorkflowMonitor.Helpers;

    public class WorkflowsSourceControl : UserControl
    {
        protected DropDownList ddlWebs;
        protected DropDownList ddlLists;
        protected Button btnSearch;

        /// <summary>
        /// Set in OnLoad and again on search; GetConfigFromWebPart reads its parent, so the config
        /// helpers rely on OnLoad having assigned it first.
        /// </summary>
        private WorkflowList wfList;

        #region Init
        protected override void OnInit(EventArgs e)
        {
            // Handlers are attached during Init so that they are in place before the page raises
            // change and click events, which come after Load.
            this.AddSubscription();
            base.OnInit(e);
        }
        #endregion

        #region Load_Events
        protected override void OnLoad(EventArgs e)
        {
            // The search starts at the page's first child control and yields null if no control
            // has the ID "workflowList" or the match is not a WorkflowList.
            wfList = FindControlRecursive(this.Page.Controls[0], "workflowList") as WorkflowList;

            // Binding happens only on the first request; on postbacks the drop-downs change only
            // through the site-change handler, the search button or Refresh.
            if (!this.IsPostBack)
            {
                WPConfig config = this.GetConfigFromWebPart(wfList);
                if (config != null)
                {
                    // A stored configuration takes precedence over the scope inferred from the
                    // page.
                    this.SetStateToControls(config.SourceType);
                    return;
                }
                this.SetStateToControls(CheckState());
            }
        }
        #endregion

        #region Event_Handling
        private WPConfig GetConfigFromWebPart(WorkflowList wfList)
        {
            // A config exists only when the WorkflowList sits directly inside a web part that
            // holds a stored string, which WebHelper turns back into a WPConfig; otherwise the
            // result is null.
            if (wfList.Parent is WebPart)
            {
                WorkflowMonitorWebPart wp = wfList.Parent as WorkflowMonitorWebPart;
                if (wp.WPConfigProperty != null)
                {
                    return WebHelper.SerializeFromString<WPConfig>(wp.WPConfigProperty);
                }
                return null;
            }
            return null;
        }

        private void AddSubscription()
        {
            ddlWebs.SelectedIndexChanged += new EventHandler(this.ddlWebs_SelectedIndexChanged);
            btnSearch.Click += new EventHandler(this.btnSearch_Click);
        }

        /// <summary>
        /// Recursively finds a control by its id
        /// </summary>
        /// <param name="root">root control</param>
        /// <param name="id">control id</param>
        /// <returns>found control</returns>
        private Control FindControlRecursive(Control root, string id)
        {
            // Depth-first, pre-order search: the root is checked before its children, and the
            // first match found is returned.
            if (root.ID == id)
            {
                return root;
            }

            foreach (Control c in root.Controls)
            {
                Control t = FindControlRecursive(c, id);
                if (t != null)
                {
                    return t;
                }
            }

            return null;
        }
        #endregion

        #region Helpers
        
        /// <summary>
        /// Binds the source controls for the given state
        /// </summary>
        /// <param name="state"></param>
        private void SetStateToControls(SourceTypeEnum state)
        {
            // Any SourceTypeEnum value outside these three cases leaves both drop-downs unbound.
            switch (state)
            {
                case SourceTypeEnum.List:
                    this.BindListMonitor();
                    break;
                case SourceTypeEnum.Site:
                    this.BindSiteMonitor();
                    break;
                case SourceTypeEnum.SiteCollection:
                    this.BindRootSiteMonitor();
                    break;
            }
        }

        /// <summary>
        /// Gets list from webpart configuration
        /// </summary>
        /// <returns>found splist object</returns>
        private SPList GetListFormConfig()
        {
            // Only the current web is searched for the configured list ID; a missing list or any
            // lookup error gives null.
            WPConfig source = this.GetConfigFromWebPart(wfList);
            if (source == null)
            {
                return null;
            }

            SPWeb thisWeb = SPContext.Current.Web;
            try
            {
                return thisWeb.Lists[source.ListId];
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Check state(where are we now)
        /// </summary>
        /// <returns>found state</returns>
        private SourceTypeEnum CheckState()
        {
            // A usable "listid" in the query string means list scope; otherwise the root web gives
            // SiteCollection and any other web gives Site, so a subsite page without listid yields
            // Site.
            SPWeb thisWeb = SPContext.Current.Web;
            SPList list = GetCurrentList(thisWeb); // we are in splist
            if (list != null)
            {
                return SourceTypeEnum.List;
            }
            
            if (thisWeb.IsRootWeb)
            {
                return SourceTypeEnum.SiteCollection;
            }
            
            return SourceTypeEnum.Site;
        }

        private SPList GetCurrentList(SPWeb web)
        {
            // Null is returned when the parameter is missing, is not a GUID, or names no list in
            // this web, because the catch covers both the Guid parse and the lookup.
            if (string.IsNullOrEmpty(this.Page.Request.QueryString["listid"]))
            {
                return null;
            }

            try
            {
                return web.Lists[new Guid(this.Page.Request.QueryString["listid"])];
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion
        #region Functions
        /// <summary>
        /// Gen configuration from switches
        /// </summary>
        /// <returns>generated configuration</returns>
        internal WPConfig GenerateSource()
        {
            // The scope always comes from CheckState, not from the stored config. Only PageSize is
            // carried over, defaulting to 50 when no config is stored. An empty list selection
            // becomes Guid.Empty.
            WPConfig config = this.GetConfigFromWebPart(wfList);
            return new WPConfig
            {
                SourceType = CheckState(),
                ListId = string.IsNullOrEmpty(ddlLists.SelectedValue) ? Guid.Empty : new Guid(ddlLists.SelectedValue),
                WebId = new Guid(ddlWebs.SelectedValue),
                PageSize = config != null ? config.PageSize : 50
            };
        }

        internal void Refresh()
        {
            // Both drop-downs are cleared here because BindSiteMonitor and BindListMonitor add
            // items without clearing first.
            ddlLists.Items.Clear();
            ddlWebs.Items.Clear();

            WPConfig config = this.GetConfigFromWebPart(wfList);
            this.SetStateToControls(config != null ? config.SourceType : CheckState());

            // This runs after rebinding, so the new config reflects the default items that were
            // just selected.
            this.wfList.Config = this.GenerateSource();
        }

        private void BindRootSiteMonitor()
        {
            BindSitesDropDown();
            // BindSitesDropDown leaves the "[All sites]" entry selected, so the list drop-down is
            // first bound for that entry's value.
            BindListsDropDown(new Guid(ddlWebs.SelectedValue));
        }

        private void BindSiteMonitor()
        {
            SPWeb thisWeb = SPContext.Current.Web;
            // Site scope fixes the drop-down to the single current web and disables it, so no
            // other site can be picked.
            ddlWebs.Items.Add(new ListItem(thisWeb.Title, thisWeb.ID.ToString()));
            ddlWebs.Items[0].Selected = true;
            ddlWebs.Enabled = false;
            BindListsDropDown(thisWeb.ID);
        }

        private void BindListMonitor()
        {
            SPWeb thisWeb = SPContext.Current.Web;
            ddlWebs.Items.Add(new ListItem(thisWeb.Title, thisWeb.ID.ToString()));
            ddlWebs.Items[0].Selected = true;
            ddlWebs.Enabled = false;

            // The list ID from the query string is tried first, then the stored config; if neither
            // resolves, the list drop-down stays empty and disabled.
            SPList list = GetCurrentList(thisWeb);
            if (list == null)
            {
                list = GetListFormConfig();
            }

            ddlLists.Enabled = false;
            if (list == null)
            {
                return;
            }

            ddlLists.Items.Add(new ListItem(list.Title, list.ID.ToString()));
            ddlLists.Items[0].Selected = true;
        }

        private void BindListsDropDown(Guid webId)
        {
            ddlLists.Items.Clear();

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // This value is the one given to the "[All sites]" item in BindSitesDropDown; for
                // it, only the two bracketed entries are offered and no web is opened.
                if (webId.Equals(new Guid("7DE1B83E-5684-4099-87C5-F63864761F59")))
                {
                    ddlLists.Enabled = true;
                    ddlLists.Items.Add(new ListItem("[All lists]", "16F26198-BA95-4B6A-8B2F-6FDC87903341"));
                    ddlLists.Items.Add(new ListItem("[Site Workflow]", "B48B97CD-9499-4A0F-9712-1E4A288602B8"));
                    return;
                }

                // A fresh SPSite is opened inside the elevated block and disposed with its web by
                // the using blocks. Lists are still filtered by the requesting user's
                // ViewListItems permission, taken from the context.
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.AllWebs[webId])
                    {
                        for (int i = 0; i < web.Lists.Count; i++)
                        {
                            SPList spl = web.Lists[i];
                            if (!spl.Hidden && spl.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.ViewListItems))
                            {
                                // A visible list appears only if it has workflow associations or
                                // WorkflowFourUtility.CheckExistenceWorkflows returns true for it.
                                if (spl.WorkflowAssociations.Count > 0 ||
                                    WorkflowFourUtility.CheckExistenceWorkflows(spl))
                                {
                                    ddlLists.Items.Add(new ListItem(spl.Title, spl.ID.ToString()));
                                }
                            }
                        }
                        // The bracketed entries are inserted after the loop at the front; "[Site
                        // Workflow]" is added only when the web itself has associations or the
                        // utility check reports workflows.
                        ddlLists.Items.Insert(0, new ListItem("[All lists]", "16F26198-BA95-4B6A-8B2F-6FDC87903341"));
                        if (web.WorkflowAssociations.Count > 0 || WorkflowFourUtility.CheckExistenceWorkflows(web))
                        {
                            ddlLists.Items.Insert(1, new ListItem("[Site Workflow]", "B48B97CD-9499-4A0F-9712-1E4A288602B8"));
                        }

                        ddlLists.Items[0].Selected = true;

                        // If no list qualifies and there is no site workflow, only "[All lists]"
                        // remains, selected and disabled.
                        if (ddlLists.Items.Count > 1)
                        {
                            WebHelper.SortDropDownList(ddlLists);
                            ddlLists.Enabled = true;
                        }
                        else
                        {
                            ddlLists.Enabled = false;
                        }
                    }
                }
            });

        }

        private void BindSitesDropDown()
        {
            ddlWebs.Items.Clear();

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    // Each web is disposed as soon as its title and ID have been copied into an
                    // item.
                    for (int i = 0; i < site.AllWebs.Count; i++)
                    {
                        using (SPWeb web = site.AllWebs[i])
                        {
                            ddlWebs.Items.Add(new ListItem(web.Title, web.ID.ToString()));
                        }
                    }

                    // If the site collection has no webs, the list drop-down is disabled, but
                    // "[All sites]" is still added and selected.
                    if (ddlWebs.Items.Count != 0)
                    {
                        WebHelper.SortDropDownList(ddlWebs);
                        ddlWebs.Enabled = true;
                    }
                    else
                    {
                        ddlLists.Enabled = false;
                    }

                    ddlWebs.Items.Insert(0, new ListItem("[All sites]", "7DE1B83E-5684-4099-87C5-F63864761F59"));
                    ddlWebs.Items[0].Selected = true;
                }
            });
        }
        #endregion

        #region Event_Implementation

        protected void ddlWebs_SelectedIndexChanged(object sender, EventArgs arg)
        {
            // Rebinds the lists for the newly chosen site; choosing "[All sites]" yields just the
            // two bracketed entries.
            this.BindListsDropDown(new Guid(this.ddlWebs.SelectedValue));
        }

        protected void btnSearch_Click(object sender, EventArgs arg)
        {
            this.wfList = this.FindControlRecursive(this.Page.Controls[0], "workflowList") as WorkflowList;
            // The current selections become the grid's config before it rebinds, so the grid shows
            // the chosen site and list.
            this.wfList.Config = this.GenerateSource();
            this.wfList.BindGridView();
        }
        #endregion
    }
}
