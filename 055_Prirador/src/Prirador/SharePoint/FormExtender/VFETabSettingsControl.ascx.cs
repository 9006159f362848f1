/*
 * Lets an authorised user group a list's fields into tabs, order the tabs and the fields inside
 * each tab, choose who sees each tab on the view, edit and new forms, and pick a tab theme. All
 * edits live in two DataTables held in ViewState, one for tabs and one for field-to-tab rows, plus
 * a list of deleted tab IDs; nothing is written to the store until a save button runs. Tabs
 * created during editing carry negative IDs, and CurrentTab records which tab the permission
 * controls are showing. The tab-select and add handlers first copy those controls back into that
 * tab's row through SaveTabSettingsControlState, and every tab switch then refills the controls
 * with FillTabSettings. Saving deletes, updates or adds tabs through FormExtenderHelper, re-points
 * field rows from temporary to real tab IDs, puts a FormExtenderWebPart on the list's form pages,
 * stores theme options and redirects to the list settings page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.IO;
using System.Data;
using System.Collections;
using Prirador.SharePoint.FilterExpression;

namespace Prirador.SharePoint.FormExtender
{
    /// <summary>
    /// After SortTabs has run, the row order of TabsSource matches the item order of lbTabNames.
    /// Several handlers rely on that and use the list box's SelectedIndex directly as a row index
    /// into the table.
    /// </summary>
    [System.CLSCompliant(false)]
    public class VFETabSettingsControl : System.Web.UI.UserControl
    {
        /// <summary>
        /// Separator used to pack several group names or user keys into one stored string. For
        /// example, the groups "Owners" and "Members" are stored as "Owners^#$#^Members". The same
        /// separator is passed to IsAllowedByCurrentUser when the settings access lists are
        /// checked.
        /// </summary>
        private const string _cSplitSequence = "^#$#^";

        #region controls
        /// <summary>
        /// These protected fields are filled by ASP.NET from the controls with matching IDs in the
        /// control's markup, so renaming one requires the same change in the .ascx.
        /// </summary>
        protected System.Web.UI.WebControls.Literal ltTabNames;
        protected System.Web.UI.WebControls.ListBox lbTabNames;
        protected System.Web.UI.WebControls.LinkButton ibDeleteTab;
        protected System.Web.UI.WebControls.ImageButton ibUpTab;
        protected System.Web.UI.WebControls.ImageButton ibDownTab;
        protected System.Web.UI.WebControls.TextBox tbNewTabName;
        protected System.Web.UI.WebControls.LinkButton lbAddTab;
        protected System.Web.UI.WebControls.Image imAddTab;
        protected System.Web.UI.WebControls.ListBox lbAvailableFields;
        protected System.Web.UI.WebControls.ImageButton ibMoveFieldLeft;
        protected System.Web.UI.WebControls.ImageButton ibMoveFieldRight;
        protected System.Web.UI.WebControls.ListBox lbFieldsInCurrentTab;
        protected System.Web.UI.WebControls.ImageButton ibFieldUp;
        protected System.Web.UI.WebControls.ImageButton ibFieldDown;
        protected System.Web.UI.WebControls.Repeater rpTabColumns;
        protected System.Web.UI.WebControls.LinkButton lbRenameTab;
        protected System.Web.UI.HtmlControls.HtmlGenericControl divRenameTab;
        protected System.Web.UI.WebControls.TextBox tbRenamedTabName;
        protected System.Web.UI.WebControls.ImageButton ibSaveRenamedButton;
        protected System.Web.UI.WebControls.ImageButton ibCancelButtonRename;
        protected System.Web.UI.WebControls.DropDownList ddlTabsTheme;
        protected System.Web.UI.WebControls.CheckBox cbHideEmptyTabs;
        protected System.Web.UI.WebControls.CheckBox cbShowTabsAsBlocks;
        protected System.Web.UI.WebControls.Literal ltPTabName;
        protected System.Web.UI.HtmlControls.HtmlTableRow trPTH;
        protected System.Web.UI.HtmlControls.HtmlTableRow trPTC;
        protected System.Web.UI.HtmlControls.HtmlTableRow trFDH;
        protected System.Web.UI.HtmlControls.HtmlTableRow trFDC;
        /// <summary>
        /// Each form has a radio list, a group CheckBoxList and a PeopleEditor. In
        /// SaveTabSettingsControlState, mode "0" clears the tab's show flag. Mode "1" sets the flag
        /// and stores empty user and group lists. Mode "2" sets the flag and stores the ticked
        /// groups and resolved users.
        /// </summary>
        protected System.Web.UI.WebControls.RadioButtonList rblTSViewForm;
        protected System.Web.UI.WebControls.CheckBoxList cblTSViewForm;
        protected Microsoft.SharePoint.WebControls.PeopleEditor peTSViewForm;
        protected System.Web.UI.WebControls.RadioButtonList rblTSEditForm;
        protected System.Web.UI.WebControls.CheckBoxList cblTSEditForm;
        protected Microsoft.SharePoint.WebControls.PeopleEditor peTSEditForm;
        protected System.Web.UI.WebControls.RadioButtonList rblTSNewForm;
        protected System.Web.UI.WebControls.CheckBoxList cblTSNewForm;
        protected Microsoft.SharePoint.WebControls.PeopleEditor peTSNewForm;
        protected System.Web.UI.WebControls.Button btnSaveTSSettings;
        protected System.Web.UI.WebControls.Button btnCancel2;
        protected System.Web.UI.WebControls.Button btnCancel;
        protected System.Web.UI.WebControls.Button btnSave2;
        /// <summary>
        /// Filter builders for the view-form and edit-form CAML filters. Their providers are cast
        /// to CamlFilterExpressionProvider so the filter text can be read from and written to
        /// CamlSource.
        /// </summary>
        protected Prirador.SharePoint.FilterExpression.FilterExpressionBuilder ftvBuilder;
        protected Prirador.SharePoint.FilterExpression.FilterExpressionBuilder fteBuilder;
        protected System.Web.UI.HtmlControls.HtmlGenericControl divTVCaml;
        protected System.Web.UI.HtmlControls.HtmlGenericControl divTECaml;
        #endregion

        #region helpers
        /// <summary>
        /// Reads the list ID from the "ListId" query string value, or returns Guid.Empty when it is
        /// absent. A value that is not in Guid format makes the Guid constructor throw a
        /// FormatException. Every load and save in this control is keyed by the string form of this
        /// ID.
        /// </summary>
        private Guid ListID
        {
            get
            {
                if (Request["ListId"] != null)
                {
                    return new Guid(Request["ListId"]);
                }
                else
                {
                    return Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Working copy of the list's tabs. It is loaded on first access and then carried between
        /// postbacks in ViewState, so all edits accumulate here until the save handler runs.
        /// BindTabs and SortTabs replace it through the setter.
        /// </summary>
        private DataTable TabsSource
        {
            get
            {
                if (ViewState["TabsSource"] != null)
                {
                    return (DataTable)ViewState["TabsSource"];
                }
                else
                {
                    DataTable dtTS = FormExtenderHelper.LoadTabTable(ListID.ToString(), false);
                    ViewState["TabsSource"] = dtTS;
                    return dtTS;
                }

            }
            set
            {
                ViewState["TabsSource"] = value;
            }
        }

        /// <summary>
        /// Working copy of the field-to-tab rows, cached in ViewState in the same way as
        /// TabsSource. In these rows, VTabName holds the owning tab's ID as a string, and
        /// VListTabName holds that tab's title for display.
        /// </summary>
        private DataTable FieldsSource
        {
            get
            {
                if (ViewState["FieldsSource"] != null)
                {
                    return (DataTable)ViewState["FieldsSource"];
                }
                else
                {
                    DataTable dtFS = FormExtenderHelper.LoadFieldTabTable(ListID.ToString());
                    // When nothing is stored yet, an empty table with the same column names is
                    // built instead. This lets the Select filters and row assignments elsewhere
                    // work without null checks on columns.
                    if (dtFS == null)
                    {
                        dtFS = new DataTable();
                        dtFS.Columns.Add(new DataColumn("ID", typeof(int)));
                        dtFS.Columns.Add(new DataColumn("Title", typeof(string)));
                        dtFS.Columns.Add(new DataColumn("VFieldId", typeof(string)));
                        dtFS.Columns.Add(new DataColumn("VListId", typeof(string)));
                        dtFS.Columns.Add(new DataColumn("VTabName", typeof(string)));
                        dtFS.Columns.Add(new DataColumn("VViewForm", typeof(string)));
                        dtFS.Columns.Add(new DataColumn("VNewForm", typeof(string)));
                        dtFS.Columns.Add(new DataColumn("VEditForm", typeof(string)));
                        dtFS.Columns.Add(new DataColumn("VFieldOrderInTab", typeof(int)));
                        dtFS.Columns.Add(new DataColumn("VListTabName", typeof(string)));
                    }
                    ViewState["FieldsSource"] = dtFS;
                    return dtFS;
                }
            }
            set
            {
                ViewState["FieldsSource"] = value;
            }
        }

        /// <summary>
        /// IDs of stored tabs removed during this editing session; they are deleted in the store
        /// when the user saves. The getter returns null until the first deletion and does not
        /// create a list, so callers assign an empty list before adding.
        /// </summary>
        private List<int> DeletedTabs
        {
            get
            {
                if (ViewState["DeletedTabs"] != null)
                {
                    return (List<int>)ViewState["DeletedTabs"];
                }
                else
                {
                    return null;
                }
            }
            set
            {
                ViewState["DeletedTabs"] = value;
            }
        }

        /// <summary>
        /// Next temporary ID for a tab added in this session. IDs run -1, -2, -3 and so on, so they
        /// never clash with stored tab IDs, which the save handler treats as positive. The save
        /// handler uses the sign to choose between updating and adding a tab.
        /// </summary>
        private int LastAddedTabId
        {
            get
            {
                if (ViewState["LastAddedTab"] != null)
                {
                    return (int)ViewState["LastAddedTab"];
                }
                else
                {
                    return -1;
                }
            }
            set
            {
                ViewState["LastAddedTab"] = value;
            }
        }

        /// <summary>
        /// ID of the tab whose settings the permission and filter controls currently display. Zero
        /// means no tab; SaveTabSettingsControlState ignores zero, because stored IDs are positive
        /// and temporary IDs are negative.
        /// </summary>
        private int CurrentTab
        {
            get
            {
                if (ViewState["CurrentTab"] != null)
                {
                    return (int)ViewState["CurrentTab"];
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                ViewState["CurrentTab"] = value;
            }
        }

        #endregion

        #region page load
        /// <summary>
        /// Runs on every request and checks access before anything else. A user who is not allowed
        /// gets an exception, so no handler or binding runs for them.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            bool bIsSiteColl2010UserOrGroupOwner = false;
           
            string strGroupOwners = string.Empty;
            string strUserOwners = string.Empty;
            // The settings item is read under elevated privileges, so the read does not depend on
            // the current user's rights to that item. Only the two strings are passed out of the
            // delegate.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPListItem itemList = FormExtenderHelper.GetTabsSettingsItemByTitle(ListID.ToString());
                if (itemList != null)
                {
                    if (itemList["VSettingsAllowedGroups"] != null)
                    {
                        strGroupOwners = itemList["VSettingsAllowedGroups"].ToString();
                      
                    }
                    if (itemList["VSettingsAllowedUsers"] != null)
                    {
                        strUserOwners = itemList["VSettingsAllowedUsers"].ToString();
                     
                    }
                }
            });

            // The allowed groups and users come from the stored settings item. The result is then
            // overridden by the two checks below.
            bIsSiteColl2010UserOrGroupOwner = PriradorFormExtenderUserControl.IsAllowedByCurrentUser("1", _cSplitSequence, strGroupOwners, strUserOwners);

            // When neither a user list nor a group list is stored, the result is forced to false,
            // so only site administrators pass. For example, a new list with no settings item
            // reaches this branch.
            if (string.IsNullOrEmpty(strUserOwners) && string.IsNullOrEmpty(strGroupOwners))
            {
                bIsSiteColl2010UserOrGroupOwner = false;
            }

            // Site collection administrators are always allowed, whatever the stored lists
            // contain.
            if (SPContext.Current.Web.CurrentUser != null && SPContext.Current.Web.CurrentUser.IsSiteAdmin)
            {
                bIsSiteColl2010UserOrGroupOwner = true;
            }

            if (!bIsSiteColl2010UserOrGroupOwner)
            {
                throw new Exception("Access denied. Only site administrators are allowed to manage these settings.");
            }

            // Setup runs only on the first request; on postbacks the controls restore themselves
            // from ViewState.
            if (!Page.IsPostBack)
            {
                peTSEditForm.AllowEmpty = peTSEditForm.AllowTypeIn = true;
                peTSEditForm.SelectionSet = "User";
                peTSEditForm.ValidatorEnabled = true;

                peTSViewForm.AllowEmpty = peTSViewForm.AllowTypeIn = true;
                peTSViewForm.SelectionSet = "User";
                peTSViewForm.ValidatorEnabled = true;

                peTSNewForm.AllowEmpty = peTSNewForm.AllowTypeIn = true;
                peTSNewForm.SelectionSet = "User";
                peTSNewForm.ValidatorEnabled = true;

                // Available fields are bound before any tab is selected because BindFieldsInTab,
                // called below, removes the selected tab's fields from lbAvailableFields. The
                // first tab is selected, and CurrentTab is set before FillTabSettings so that a
                // later save goes to the same row.
                BindTabs();
                BindAvailableFields();
                BindPeopleAndGroups();
                if (lbTabNames.Items.Count > 0)
                {
                    lbTabNames.SelectedIndex = 0;
                    CurrentTab = int.Parse(lbTabNames.SelectedValue);
                    BindFieldsInTab();
                    FillTabSettings();
                }
                BindThemes();
                BindQueryBuilders();
            }
        }

        /// <summary>
        /// Gets the list title and gives both filter builders an expression source built from the
        /// web URL and that title. It runs both here on first load and at the start of every
        /// FillTabSettings call.
        /// </summary>
        private void BindQueryBuilders()
        {
            string listName = string.Empty;
            // A new SPSite and SPWeb are opened from the context IDs and disposed by the using
            // blocks. If the list lookup fails, the error is logged and listName stays empty, and
            // that empty title is what the builders receive.
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                {
                    try
                    {
                        SPList spList = web.Lists[ListID];
                        listName = spList.Title;
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.LogFormExtenderMessage(ex.ToString());
                    }
                }
            }

            ftvBuilder.ClearNodeCollection();
            ftvBuilder.DataSource = CamlFilterExpressionProvider.CreateExpressionPlace(SPContext.Current.Web.Url, listName) + ";";
            ftvBuilder.DataBind();
            
            fteBuilder.ClearNodeCollection();
            fteBuilder.DataSource = CamlFilterExpressionProvider.CreateExpressionPlace(SPContext.Current.Web.Url, listName) + ";";
            fteBuilder.DataBind();
        }

        /// <summary>
        /// Shows or hides the permission rows depending on whether a tab is selected, after all
        /// handlers have changed the selection. Image URLs are also set here on every request.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            SetImages();
            if (!string.IsNullOrEmpty(lbTabNames.SelectedValue))
            {
                // The permission rows stay in the output and are hidden with CSS, while the field
                // rows below are switched with Visible, so a hidden field row is not rendered at
                // all.
                trPTH.Style.Add("display", "");
                trPTC.Style.Add("display", "");
                ltPTabName.Text = ": \"" + lbTabNames.SelectedItem.Text + "\"";
                trFDH.Visible = true;
                trFDC.Visible = true;
            }
            else
            {
                trPTH.Style.Add("display", "none");
                trPTC.Style.Add("display", "none");
                ltPTabName.Text = "";
                trFDH.Visible = false;
                trFDC.Visible = false;
            }
        }

        /// <summary>
        /// Handlers are attached on every request, before postback events are raised. The second
        /// cancel and save buttons share the handlers of the first pair.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            ibDeleteTab.Click += new EventHandler(ibDeleteTab_Click);
            lbAddTab.Click += new EventHandler(lbAddTab_Click);
            ibUpTab.Click += new ImageClickEventHandler(ibUpTab_Click);
            ibDownTab.Click += new ImageClickEventHandler(ibDownTab_Click);
            lbTabNames.SelectedIndexChanged += new EventHandler(lbTabNames_SelectedIndexChanged);
            ibMoveFieldRight.Click += new ImageClickEventHandler(ibMoveFieldRight_Click);
            ibMoveFieldLeft.Click += new ImageClickEventHandler(ibMoveFieldLeft_Click);
            ibFieldUp.Click += new ImageClickEventHandler(ibFieldUp_Click);
            ibFieldDown.Click += new ImageClickEventHandler(ibFieldDown_Click);
            lbRenameTab.Click += new EventHandler(lbRenameTab_Click);
            ibSaveRenamedButton.Click += new ImageClickEventHandler(ibSaveRenamedButton_Click);
            ibCancelButtonRename.Click += new ImageClickEventHandler(ibCancelButtonRename_Click);
            btnSaveTSSettings.Click += new EventHandler(btnSaveTSSettings_Click);
            rblTSViewForm.SelectedIndexChanged += new EventHandler(rblTSViewForm_SelectedIndexChanged);
            rblTSEditForm.SelectedIndexChanged += new EventHandler(rblTSEditForm_SelectedIndexChanged);
            rblTSNewForm.SelectedIndexChanged += new EventHandler(rblTSNewForm_SelectedIndexChanged);
            btnCancel.Click += new EventHandler(btnCancel_Click);
            btnCancel2.Click += new EventHandler(btnCancel_Click);
            btnSave2.Click += new EventHandler(btnSaveTSSettings_Click);
        }

        #endregion
        
        #region event handlers
        /// <summary>
        /// Leaves for the list settings page without saving, so every edit held in ViewState is
        /// dropped.
        /// </summary>
        void btnCancel_Click(object sender, EventArgs e)
        {
            Response.Redirect(SPContext.Current.Web.Url + "/_layouts/15/listedit.aspx?List=" + ListID.ToString());
        }

        /// <summary>
        /// Removes the selected tab from the working table only. Its ID is recorded for deletion
        /// when the user saves, and the list is then rebound with the first tab selected.
        /// </summary>
        protected void ibDeleteTab_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(lbTabNames.SelectedValue))
            {
                int iTabID = int.Parse(lbTabNames.SelectedValue);
                DataRow[] tr = TabsSource.Select("ID=" + iTabID.ToString());
                if (tr != null && tr.Length > 0)
                {
                    TabsSource.Rows.Remove(tr[0]);
                    TabsSource.AcceptChanges();
                    // Only positive IDs are recorded. Tabs with negative IDs were never stored, so
                    // removing them from the table is enough.
                    if (iTabID > 0)
                    {
                        if (DeletedTabs == null)
                        {
                            DeletedTabs = new List<int>();
                        }
                        DeletedTabs.Add(iTabID);
                    }
                    SortTabs();
                }
            }
        }

        /// <summary>
        /// The group and user pickers are enabled only for mode "2". The new form has no filter
        /// builder, so there is no filter panel to toggle here.
        /// </summary>
        protected void rblTSNewForm_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (rblTSNewForm.SelectedValue == "2")
            {
                cblTSNewForm.Enabled = peTSNewForm.Enabled = true;
            }
            else
            {
                cblTSNewForm.Enabled = peTSNewForm.Enabled = false;
            }
        }

        /// <summary>
        /// Pickers are enabled only for mode "2", while the edit-form filter panel is shown for
        /// modes "1" and "2". For example, switching to "0" hides both the pickers and the filter.
        /// </summary>
        protected void rblTSEditForm_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (rblTSEditForm.SelectedValue == "2")
            {
                cblTSEditForm.Enabled = peTSEditForm.Enabled = true;
            }
            else
            {
                cblTSEditForm.Enabled = peTSEditForm.Enabled = false;
            }

            if (rblTSEditForm.SelectedValue == "2" || rblTSEditForm.SelectedValue == "1")
            {
                divTECaml.Visible = true;
            }
            else
            {
                divTECaml.Visible = false;
            }
        }

        /// <summary>
        /// Same rule as the edit form: pickers for mode "2" only, and the view-form filter panel
        /// for modes "1" and "2".
        /// </summary>
        protected void rblTSViewForm_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (rblTSViewForm.SelectedValue == "2")
            {
                cblTSViewForm.Enabled = peTSViewForm.Enabled = true;
            }
            else
            {
                cblTSViewForm.Enabled = peTSViewForm.Enabled = false;
            }
            if (rblTSViewForm.SelectedValue == "2" || rblTSViewForm.SelectedValue == "1")
            {
                divTVCaml.Visible = true;
            }
            else
            {
                divTVCaml.Visible = false;
            }
        }

        /// <summary>
        /// Writes the whole session to the store in a fixed order. Steps run on the first postback
        /// and the second; the web parts are added only when tabs remain. The order is: current
        /// controls into the table, deletions, tab updates or additions with their fields, web part
        /// placement, unassigned fields, then theme options. The handler then redirects, so the
        /// user never sees this control again after saving.
        /// </summary>
        protected void btnSaveTSSettings_Click(object sender, EventArgs e)
        {
            #region save current data in datatables
            // The controls still hold the current tab's unsaved edits, so they are copied into its
            // row before any row is sent to the store.
            SaveTabSettingsControlState(CurrentTab);
            #endregion

            #region delete tabs
            if (DeletedTabs != null && DeletedTabs.Count > 0)
            {
                foreach (int dtabId in DeletedTabs)
                {
                    FormExtenderHelper.DeleteTab(dtabId);
                }
            }
            #endregion
            #region save tabs and fields
            if (TabsSource != null && TabsSource.Rows.Count > 0)
            {
                foreach (DataRow dr in TabsSource.Rows)
                {
                    // A positive ID means the tab already exists in the store and is updated in
                    // place; any other ID belongs to a tab added in this session.
                    int iCurTabId = (int)dr["ID"];
                    if (iCurTabId > 0)
                    {
                            FormExtenderHelper.UpdateTab(iCurTabId, dr["Title"].ToString(), (int)dr["VTabOrder"], ListID.ToString());
                        // The DataRow indexer returns DBNull rather than null for an empty cell,
                        // so these null checks always pass. DBNull.ToString() gives "", so an
                        // empty cell becomes false for a show flag and "" for the user, group and
                        // filter strings.
                        FormExtenderHelper.SaveTabPermissions(iCurTabId, ListID.ToString(), dr["VTabShowOnViewForm"] != null ? (dr["VTabShowOnViewForm"].ToString() == "1" ? true : false) : false, dr["VTabViewAllowedUsers"] != null ? dr["VTabViewAllowedUsers"].ToString() : "", dr["VTabViewAllowedGroups"] != null ? dr["VTabViewAllowedGroups"].ToString() : "",
                            dr["VTabShowOnEditForm"] != null ? (dr["VTabShowOnEditForm"].ToString() == "1" ? true : false) : false, dr["VTabEditAllowedUsers"] != null ? dr["VTabEditAllowedUsers"].ToString() : "", dr["VTabEditAllowedGroups"] != null ? dr["VTabEditAllowedGroups"].ToString() : "", dr["VTabShowOnNewForm"] != null ? (dr["VTabShowOnNewForm"].ToString() == "1" ? true : false) : false,
                            dr["VTabNewAllowedUsers"] != null ? dr["VTabNewAllowedUsers"].ToString() : "", dr["VTabNewAllowedGroups"] != null ? dr["VTabNewAllowedGroups"].ToString() : "", dr["VTabViewCamlFilter"] != null ?  dr["VTabViewCamlFilter"].ToString() : null, dr["VTabEditCamlFilter"] != null ? dr["VTabEditCamlFilter"].ToString() : null);
                        if (FieldsSource != null && FieldsSource.Rows.Count > 0)
                        {
                            // Fields are matched by the tab ID stored as text in VTabName. An
                            // empty order becomes a null int?, and any other order is parsed from
                            // its string form.
                            DataRow[] drs = FieldsSource.Select("VTabName='" + iCurTabId.ToString() + "'");
                            if (drs != null && drs.Length > 0)
                            {
                                foreach (DataRow drField in drs)
                                {
                                    FormExtenderHelper.AssignFieldToTab(ListID.ToString(), iCurTabId.ToString(), drField["VFieldId"].ToString(), drField["Title"].ToString(), drField["VFieldOrderInTab"] == DBNull.Value ? default(int?) : int.Parse(drField["VFieldOrderInTab"].ToString()));
                                }

                            }
                        }
                    }
                    else
                    {
                        // The temporary negative ID is kept before the tab is added, because the
                        // field rows still point at it. AddTab returns the stored ID, and that ID
                        // is used for both the permissions and the field assignment. For example,
                        // fields with VTabName "-1" are assigned to the ID that AddTab returns,
                        // such as 12.
                        int iPrevID = (int)dr["ID"];
                        iCurTabId = FormExtenderHelper.AddTab(dr["Title"].ToString(), (int)dr["VTabOrder"], ListID.ToString());
                        if (iCurTabId > 0)
                        {
                            FormExtenderHelper.SaveTabPermissions(iCurTabId, ListID.ToString(), dr["VTabShowOnViewForm"] != null ? (dr["VTabShowOnViewForm"].ToString() == "1" ? true : false) : false, dr["VTabViewAllowedUsers"] != null ? dr["VTabViewAllowedUsers"].ToString() : "", dr["VTabViewAllowedGroups"] != null ? dr["VTabViewAllowedGroups"].ToString() : "",
                            dr["VTabShowOnEditForm"] != null ? (dr["VTabShowOnEditForm"].ToString() == "1" ? true : false) : false, dr["VTabEditAllowedUsers"] != null ? dr["VTabEditAllowedUsers"].ToString() : "", dr["VTabEditAllowedGroups"] != null ? dr["VTabEditAllowedGroups"].ToString() : "", dr["VTabShowOnNewForm"] != null ? (dr["VTabShowOnNewForm"].ToString() == "1" ? true : false) : false,
                            dr["VTabNewAllowedUsers"] != null ? dr["VTabNewAllowedUsers"].ToString() : "", dr["VTabNewAllowedGroups"] != null ? dr["VTabNewAllowedGroups"].ToString() : "", dr["VTabViewCamlFilter"] != null ? dr["VTabViewCamlFilter"].ToString() : null, dr["VTabEditCamlFilter"] != null ? dr["VTabEditCamlFilter"].ToString() : null);
                            if (FieldsSource != null && FieldsSource.Rows.Count > 0)
                            {
                                DataRow[] drs = FieldsSource.Select("VTabName='" + iPrevID.ToString() + "'");
                                if (drs != null && drs.Length > 0)
                                {
                                    foreach (DataRow drField in drs)
                                    {
                                        FormExtenderHelper.AssignFieldToTab(ListID.ToString(), iCurTabId.ToString(), drField["VFieldId"].ToString(), drField["Title"].ToString(), drField["VFieldOrderInTab"] == DBNull.Value ? default(int?) : int.Parse(drField["VFieldOrderInTab"].ToString()));
                                    }
                                }
                            }
                        }
                    }
                }

                // Runs once after all tabs are written; it places FormExtenderWebPart on the
                // list's display, edit and new form pages.
                GiveSPSiteCollectionOwnersAndOwnerGroupsRights();
            }
            #endregion

            #region save fields not assigned to tabs
            if (FieldsSource != null && FieldsSource.Rows.Count > 0)
            {
                // Fields moved back out of every tab have a null VTabName. They are stored with a
                // null tab and a null order.
                DataRow[] drs = FieldsSource.Select("VTabName is NULL");
                if (drs != null && drs.Length > 0)
                {
                    foreach (DataRow drField in drs)
                    {
                        Guid gListID = ListID;
                        FormExtenderHelper.AssignFieldToTab(gListID.ToString(), null, drField["VFieldId"].ToString(), drField["Title"].ToString(), null);
                    }
                }
            }
            #endregion

            #region save theme settings
            // Theme name and the two checkboxes are saved for the list as a whole, independent of
            // any tab.
            FormExtenderHelper.SaveTabsSettings(ListID.ToString(), ddlTabsTheme.SelectedValue, cbHideEmptyTabs.Checked, cbShowTabsAsBlocks.Checked);
            #endregion
            Response.Redirect(SPContext.Current.Web.Url + "/_layouts/15/listedit.aspx?List=" + ListID.ToString());
        }

        /// <summary>
        /// Leaves rename mode: the rename link comes back, and the rename box is emptied and
        /// hidden.
        /// </summary>
        protected void ibCancelButtonRename_Click(object sender, ImageClickEventArgs e)
        {
            lbRenameTab.Visible = true;
            tbRenamedTabName.Text = string.Empty;
            divRenameTab.Visible = false;
        }

        /// <summary>
        /// Renames the selected tab in the working table. It needs both a selected tab and
        /// non-empty text; either way, rename mode is closed at the end.
        /// </summary>
        protected void ibSaveRenamedButton_Click(object sender, ImageClickEventArgs e)
        {
            if (!string.IsNullOrEmpty(lbTabNames.SelectedValue) && !string.IsNullOrEmpty(tbRenamedTabName.Text))
            {
                // The list index is used as a row index, relying on the table rows being in list
                // order. SortTabs moves the selection to the first tab, so the old index is
                // restored afterwards, and the controls are rebound for it.
                int iSelectedTabIndex = lbTabNames.SelectedIndex;
                TabsSource.Rows[iSelectedTabIndex]["Title"] = tbRenamedTabName.Text.Trim();
                TabsSource.AcceptChanges();
                SortTabs();
                lbTabNames.SelectedIndex = iSelectedTabIndex;
                CurrentTab = int.Parse(lbTabNames.SelectedValue);
                BindAvailableFields();
                BindFieldsInTab();
                FillTabSettings();
            }
            lbRenameTab.Visible = true;
            tbRenamedTabName.Text = string.Empty;
            divRenameTab.Visible = false;
        }

        /// <summary>
        /// Opens rename mode, pre-filled with the selected tab's current title.
        /// </summary>
        protected void lbRenameTab_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(lbTabNames.SelectedValue))
            {
                tbRenamedTabName.Text = lbTabNames.SelectedItem.Text;
                lbRenameTab.Visible = false;
                divRenameTab.Visible = true;
            }
        }

        /// <summary>
        /// Moves the selected field one place down by swapping order values that are taken from
        /// list positions. Take fields [A,B,C,D] with B selected at index 1: B gets order 3, C gets
        /// order 2, the re-sort gives A,C,B,D, and B stays selected at index 2.
        /// </summary>
        protected void ibFieldDown_Click(object sender, ImageClickEventArgs e)
        {
            if (!string.IsNullOrEmpty(lbFieldsInCurrentTab.SelectedValue) && lbFieldsInCurrentTab.SelectedIndex < lbFieldsInCurrentTab.Items.Count - 1)
            {
                #region move down
                
                DataRow dr = null;
                DataRow[] calc = FieldsSource.Select(string.Format("VFieldId='{0}'", lbFieldsInCurrentTab.SelectedValue));
                if (calc != null && calc.Length > 0)
                {
                    dr = calc[0];
                }
                if (dr != null)
                {
                    // Orders are 1-based positions, so index i + 2 is the position just below the
                    // field. The lower neighbour at index i + 1 is given position i + 1 further
                    // down.
                    dr["VFieldOrderInTab"] = lbFieldsInCurrentTab.SelectedIndex + 2;
                    int iNewIndex = lbFieldsInCurrentTab.SelectedIndex + 1;
                    dr = null;
                    calc = FieldsSource.Select(string.Format("VFieldId='{0}'", lbFieldsInCurrentTab.Items[lbFieldsInCurrentTab.SelectedIndex + 1].Value));
                    if (calc != null && calc.Length > 0)
                    {
                        dr = calc[0];
                    }
                    if (dr != null)
                    {
                        dr["VFieldOrderInTab"] = lbFieldsInCurrentTab.SelectedIndex + 1;
                        FieldsSource.AcceptChanges();
                        // BindFieldsInTab re-sorts FieldsSource by the new orders and rebuilds the
                        // list, which drops the selection, so the moved field is selected again by
                        // its new index.
                        BindFieldsInTab();
                        lbFieldsInCurrentTab.SelectedIndex = iNewIndex;
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Mirror of the down move. Take [A,B,C,D] with C selected at index 2: C gets order 2 and B
        /// gets order 3, the re-sort gives A,C,B,D, and C is selected at index 1.
        /// </summary>
        protected void ibFieldUp_Click(object sender, ImageClickEventArgs e)
        {
            if (!string.IsNullOrEmpty(lbFieldsInCurrentTab.SelectedValue) && lbFieldsInCurrentTab.SelectedIndex > 0)
            {
                #region move up
                DataRow dr = null;
                DataRow[] calc = FieldsSource.Select(string.Format("VFieldId='{0}'", lbFieldsInCurrentTab.SelectedValue));
                if (calc != null && calc.Length > 0)
                {
                    dr = calc[0];
                }
                if (dr != null)
                {
                    dr["VFieldOrderInTab"] = lbFieldsInCurrentTab.SelectedIndex;
                    int iNewIndex = lbFieldsInCurrentTab.SelectedIndex - 1;
                    dr = null;
                    calc = FieldsSource.Select(string.Format("VFieldId='{0}'", lbFieldsInCurrentTab.Items[lbFieldsInCurrentTab.SelectedIndex - 1].Value));
                    if (calc != null && calc.Length > 0)
                    {
                        dr = calc[0];
                    }
                    if (dr != null)
                    {
                        dr["VFieldOrderInTab"] = lbFieldsInCurrentTab.SelectedIndex + 1;
                        FieldsSource.AcceptChanges();
                        BindFieldsInTab();
                        lbFieldsInCurrentTab.SelectedIndex = iNewIndex;
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Takes the selected field out of the current tab by clearing its tab ID, order and tab
        /// title. The row itself stays, and the save handler stores it with no tab. Both lists are
        /// rebound so that the field reappears among the available fields.
        /// </summary>
        protected void ibMoveFieldLeft_Click(object sender, ImageClickEventArgs e)
        {
            if (!string.IsNullOrEmpty(lbFieldsInCurrentTab.SelectedValue))
            {
                DataRow dr = null;
                DataRow[] calc = FieldsSource.Select("VFieldId='" + lbFieldsInCurrentTab.SelectedValue + "'");
                if (calc != null && calc.Length > 0)
                {
                    dr = calc[0];
                }
                if (dr != null)
                {
                    dr["VTabName"] = DBNull.Value;
                    dr["VFieldOrderInTab"] = DBNull.Value;
                    dr["VListTabName"] = DBNull.Value;
                    FieldsSource.AcceptChanges();
                }
                BindAvailableFields();
                BindFieldsInTab();
            }
        }

        /// <summary>
        /// Adds every selected available field to the end of the current tab. Fields already
        /// present in FieldsSource, including those that belong to another tab, are re-pointed at
        /// this tab; the others get a new row.
        /// </summary>
        protected void ibMoveFieldRight_Click(object sender, ImageClickEventArgs e)
        {
            if (!string.IsNullOrEmpty(lbAvailableFields.SelectedValue))
            {
                if (lbAvailableFields.Items.Count > 0)
                {
                    // New orders start after the fields already in the tab. For example, with 3
                    // fields in the tab and 2 selected, the new fields get orders 4 and 5, and any
                    // new rows get IDs -4 and -5.
                    int iLastIndex = lbFieldsInCurrentTab.Items.Count + 1;
                    int iNewID = -lbFieldsInCurrentTab.Items.Count - 1;
                    foreach (ListItem li in lbAvailableFields.Items)
                    {
                        if (li.Selected)
                        {
                            DataRow tr = null;
                            DataRow[] calc = FieldsSource.Select("VFieldId='" + li.Value + "'");
                            if (calc != null && calc.Length > 0)
                            {
                                tr = calc[0];
                            }
                            if (tr != null)
                            {
                                // VTabName takes the tab's ID from the list value and VListTabName
                                // its title. The title is what BindFieldsInTab shows after a field
                                // name in the available list.
                                tr["VTabName"] = lbTabNames.SelectedValue;
                                tr["VFieldOrderInTab"] = iLastIndex;
                                tr["VListTabName"] = lbTabNames.SelectedItem.Text;
                                iLastIndex++;
                                FieldsSource.AcceptChanges();
                            }
                            else
                            {
                                // A new row is shown on all three forms by default and uses a
                                // negative ID, so it cannot be confused with a stored field row.
                                tr = FieldsSource.NewRow();
                                tr["ID"] = iNewID;
                                iNewID--;
                                tr["Title"] = li.Text;
                                tr["VFieldId"] = li.Value;
                                Guid tListID = ListID;
                                tr["VListId"] = tListID.ToString();
                                tr["VTabName"] = lbTabNames.SelectedValue;
                                tr["VViewForm"] = "1";
                                tr["VNewForm"] = "1";
                                tr["VEditForm"] = "1";
                                tr["VFieldOrderInTab"] = iLastIndex;
                                tr["VListTabName"] = lbTabNames.SelectedItem.Text;
                                iLastIndex++;
                                FieldsSource.Rows.Add(tr);
                                FieldsSource.AcceptChanges();
                            }
                        }
                    }
                }
                BindAvailableFields();
                BindFieldsInTab();
            }
        }

        /// <summary>
        /// Runs after the list box already shows the new selection, while CurrentTab still holds
        /// the previous tab. That previous tab's controls are therefore saved first. CurrentTab is
        /// updated last, once the controls show the new tab.
        /// </summary>
        void lbTabNames_SelectedIndexChanged(object sender, EventArgs e)
        {
            SaveTabSettingsControlState(CurrentTab);
            BindAvailableFields();
            BindFieldsInTab();
            FillTabSettings();
            lbRenameTab.Visible = true;
            divRenameTab.Visible = false;
            trPTC.Visible = true;
            trPTH.Visible = true;
            trFDC.Visible = true;
            trFDH.Visible = true;
            CurrentTab = int.Parse(lbTabNames.SelectedValue);
        }

        /// <summary>
        /// Order values are swapped by list position. This depends on TabsSource rows matching the
        /// list order. For example, selected index 1 gets order 3 and index 2 gets order 2. After
        /// sorting, the selection follows the moved tab.
        /// </summary>
        protected void ibDownTab_Click(object sender, ImageClickEventArgs e)
        {
            if (lbTabNames.Items.Count > 0 && lbTabNames.SelectedIndex >= 0 && lbTabNames.SelectedIndex < lbTabNames.Items.Count - 1)
            {
                int newIndex = lbTabNames.SelectedIndex + 1;
                TabsSource.Rows[lbTabNames.SelectedIndex]["VTabOrder"] = lbTabNames.SelectedIndex + 2;
                TabsSource.AcceptChanges();
                TabsSource.Rows[lbTabNames.SelectedIndex + 1]["VTabOrder"] = lbTabNames.SelectedIndex + 1;
                TabsSource.AcceptChanges();
                SortTabs();
                lbTabNames.SelectedIndex = newIndex;
                CurrentTab = int.Parse(lbTabNames.SelectedValue);
                BindAvailableFields();
                BindFieldsInTab();
                FillTabSettings();
            }
        }

        /// <summary>
        /// Mirror of the down move. For example, selected index 2 gets order 2 and index 1 gets
        /// order 3.
        /// </summary>
        protected void ibUpTab_Click(object sender, ImageClickEventArgs e)
        {
            if (lbTabNames.Items.Count > 0 && lbTabNames.SelectedIndex > 0)
            {
                int newIndex = lbTabNames.SelectedIndex - 1;
                TabsSource.Rows[lbTabNames.SelectedIndex]["VTabOrder"] = lbTabNames.SelectedIndex;
                TabsSource.AcceptChanges();
                TabsSource.Rows[lbTabNames.SelectedIndex - 1]["VTabOrder"] = lbTabNames.SelectedIndex + 1;
                TabsSource.AcceptChanges();
                SortTabs();
                lbTabNames.SelectedIndex = newIndex;
                CurrentTab = int.Parse(lbTabNames.SelectedValue);
                BindAvailableFields();
                BindFieldsInTab();
                FillTabSettings();
            }    
        }

        /// <summary>
        /// Adds a tab to the working table and selects it. The name is trimmed and compared
        /// exactly, including case, with the existing titles; a duplicate just clears the text box
        /// and adds nothing.
        /// </summary>
        protected void lbAddTab_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(tbNewTabName.Text))
            {
                foreach (ListItem li in lbTabNames.Items)
                {
                    if (li.Text == tbNewTabName.Text.Trim())
                    {
                        tbNewTabName.Text = string.Empty;
                        return;
                    }
                }
                // The current tab's controls are saved first, because SortTabs below refills them
                // from another tab and would otherwise lose the edits.
                SaveTabSettingsControlState(CurrentTab);
                DataRow tr = TabsSource.NewRow();
                // The new tab takes the next temporary negative ID, and the counter moves on so
                // that the next added tab gets a different ID.
                tr["ID"] = LastAddedTabId;
                LastAddedTabId -= 1;
                tr["Title"] = tbNewTabName.Text.Trim();
                // The order count + 1 places the tab after the existing ones. Reselecting the last
                // list item therefore picks the new tab when the existing orders run from 1 to the
                // count.
                tr["VTabOrder"] = lbTabNames.Items.Count + 1;
                tr["VListId"] = ListID.ToString();
                tr["VTabShowOnViewForm"] = "1";
                tr["VTabShowOnEditForm"] = "1";
                tr["VTabShowOnNewForm"] = "1";
                TabsSource.Rows.Add(tr);
                TabsSource.AcceptChanges();
                SortTabs();
                tbNewTabName.Text = string.Empty;
                lbTabNames.SelectedIndex = lbTabNames.Items.Count - 1;
                CurrentTab = int.Parse(lbTabNames.SelectedValue);
                BindAvailableFields();
                BindFieldsInTab();
                FillTabSettings();
            }
        }
        #endregion

        #region helper methods
        /// <summary>
        /// Builds every button image URL from the current web's URL, so the images come from the
        /// web that hosts the control.
        /// </summary>
        private void SetImages()
        {
            string sImPath = SPContext.Current.Web.Url + "/_layouts/15/images/PriradorFormExtender/";
            ibUpTab.ImageUrl = sImPath + "arrowup.png";
            ibDownTab.ImageUrl = sImPath + "arrowdown.png";
            imAddTab.ImageUrl = sImPath + "caladd.gif";
            ibMoveFieldRight.ImageUrl = sImPath + "g_btn_next.gif";
            ibMoveFieldLeft.ImageUrl = sImPath + "g_btn_prev.gif";
            ibFieldUp.ImageUrl = sImPath + "arrowup.png";
            ibFieldDown.ImageUrl = sImPath + "arrowdown.png";
            ibSaveRenamedButton.ImageUrl = sImPath + "saveitem.gif";
            ibSaveRenamedButton.AlternateText = "Save renamed tab";
            ibCancelButtonRename.ImageUrl = sImPath + "cancel.GIF";
            ibCancelButtonRename.AlternateText = "Cancel";
        }

        /// <summary>
        /// Reloads the tabs from the store, repairs their order values and makes the result the
        /// working table. The list box is bound in the order the rows were loaded, not sorted.
        /// </summary>
        private void BindTabs()
        {
            lbTabNames.Items.Clear();
            DataTable dtTmp = FormExtenderHelper.LoadTabTable(ListID.ToString(), false);
            if (dtTmp != null)
            {
                for (int i = 0; i < dtTmp.Rows.Count; i++)
                {
                    // A missing order, or one below 1, is replaced by the row's 1-based position.
                    // For example, rows with orders [null, 0, 5] become [1, 2, 5].
                    if ((dtTmp.Rows[i]["VTabOrder"] == DBNull.Value) || (dtTmp.Rows[i]["VTabOrder"] != DBNull.Value && int.Parse(dtTmp.Rows[i]["VTabOrder"].ToString()) < 1))
                    {
                        dtTmp.Rows[i]["VTabOrder"] = i + 1;
                        dtTmp.AcceptChanges();
                    }
                }
            }
            TabsSource = dtTmp;
            lbTabNames.DataSource = TabsSource;
            lbTabNames.DataTextField = "Title";
            lbTabNames.DataValueField = "ID";
            lbTabNames.DataBind();
        }

        /// <summary>
        /// Rebuilds TabsSource sorted by VTabOrder. This keeps the row order equal to the list
        /// order, which the up, down and rename handlers rely on. The first tab is then selected
        /// and every panel refilled; when no tabs remain, CurrentTab is reset to 0.
        /// </summary>
        private void SortTabs()
        {
            lbTabNames.Items.Clear();
            DataView sortedDataView = TabsSource.DefaultView;
            sortedDataView.Sort = "VTabOrder";
            // ToTable returns a new table, so DataRow objects taken from the old table before this
            // call no longer belong to TabsSource.
            TabsSource = sortedDataView.ToTable();
            lbTabNames.DataSource = TabsSource;
            lbTabNames.DataTextField = "Title";
            lbTabNames.DataValueField = "ID";
            lbTabNames.DataBind();
            if (lbTabNames.Items.Count > 0)
            {
                lbTabNames.SelectedIndex = 0;
                CurrentTab = int.Parse(lbTabNames.SelectedValue);
                BindAvailableFields();
                BindFieldsInTab();
                FillTabSettings();
                lbRenameTab.Visible = true;
                divRenameTab.Visible = false;
                trPTC.Visible = true;
                trPTH.Visible = true;
                trFDC.Visible = true;
                trFDH.Visible = true;
            }
            else
            {
                CurrentTab = 0;
            }
        }

        /// <summary>
        /// Fills the current tab's field list in order and removes those fields from the available
        /// list. Fields that belong to other tabs are labelled with their tab's title. It expects
        /// BindAvailableFields to have run first, since it only removes items and renames labels.
        /// </summary>
        private void BindFieldsInTab()
        {
            lbFieldsInCurrentTab.Items.Clear();
            if (!string.IsNullOrEmpty(lbTabNames.SelectedValue) && FieldsSource != null)
            {
                DataView sortedDataView = FieldsSource.DefaultView;
                sortedDataView.Sort = "VFieldOrderInTab";
                // FieldsSource is replaced by a copy sorted by order, so the Select below returns
                // the tab's fields in display order.
                FieldsSource = sortedDataView.ToTable();

                DataRow[] drs = FieldsSource.Select("VTabName='" + lbTabNames.SelectedValue + "'");
                ListItem li;
                if (drs != null && drs.Length > 0)
                {
                    foreach (DataRow dr in drs)
                    {
                        li = lbAvailableFields.Items.FindByValue(dr["VFieldId"].ToString());
                        if (li != null)
                        {
                            lbAvailableFields.Items.Remove(li);
                        }
                        lbFieldsInCurrentTab.Items.Add(new ListItem(dr["Title"].ToString(), dr["VFieldId"].ToString()));
                        // A missing order, or one below 1, is set to the field's position in the
                        // list. For example, the third field with no order gets 3.
                        if ((dr["VFieldOrderInTab"] == DBNull.Value) || (dr["VFieldOrderInTab"] != DBNull.Value && int.Parse(dr["VFieldOrderInTab"].ToString()) < 1))
                        {
                            dr["VFieldOrderInTab"] = lbFieldsInCurrentTab.Items.Count;
                            FieldsSource.AcceptChanges();
                        }
                    }
                }
                DataRow[] drTmp;
                DataRow dr2;
                // For example, an available field "Status" that belongs to the tab "General" is
                // shown as "Status (General)", so the user can see it is assigned elsewhere.
                foreach (ListItem lii in lbAvailableFields.Items)
                {
                    drTmp = FieldsSource.Select(string.Format("VFieldId='{0}'", lii.Value));
                    if (drTmp != null && drTmp.Length > 0)
                    {
                        dr2 = drTmp[0];
                        if (dr2["VTabName"] != DBNull.Value && dr2["VListTabName"] != DBNull.Value)
                        {
                            lii.Text = string.Format("{0} ({1})", dr2["Title"].ToString(), dr2["VListTabName"].ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebinds the available list from every field FormExtenderHelper returns for this web and
        /// list. Labels and removals from an earlier BindFieldsInTab are undone, so that method
        /// must run again afterwards.
        /// </summary>
        private void BindAvailableFields()
        {
            #region bind the list of current site fields
            DataTable dt;
            Guid webID = SPContext.Current.Web.ID;
            dt = FormExtenderHelper.LoadFieldTable(webID.ToString(), ListID.ToString());
            lbAvailableFields.Items.Clear();
            if (dt != null)
            {
                lbAvailableFields.DataSource = dt;
                lbAvailableFields.DataValueField = "ID";
                lbAvailableFields.DataTextField = "FieldName";
                lbAvailableFields.DataBind();
            }
            #endregion
        }

        /// <summary>
        /// Each group of the current web becomes an item in all three group lists. The group name
        /// is both text and value; the value is what FillTabSettings matches and
        /// SaveTabSettingsControlState stores.
        /// </summary>
        private void BindPeopleAndGroups()
        {
            SPGroupCollection webGroups = SPContext.Current.Web.Groups;
            cblTSViewForm.Items.Clear();
            cblTSEditForm.Items.Clear();
            cblTSNewForm.Items.Clear();
            foreach (SPGroup gr in webGroups)
            {
                cblTSViewForm.Items.Add(new ListItem(gr.Name, gr.Name));
                cblTSEditForm.Items.Add(new ListItem(gr.Name, gr.Name ));
                cblTSNewForm.Items.Add(new ListItem(gr.Name, gr.Name));
            }
        }

        /// <summary>
        /// Offers one theme per folder under the Styles directory, then restores the stored theme
        /// and the two checkboxes from the list's settings item.
        /// </summary>
        private void BindThemes()
        {
            ddlTabsTheme.Items.Clear();
            DirectoryInfo di2 = new DirectoryInfo(HttpContext.Current.Server.MapPath("~/_layouts/15/PriradorFormExtender/Styles/"));
            foreach (DirectoryInfo di in di2.GetDirectories())
            {
                ddlTabsTheme.Items.Add(new ListItem(di.Name, di.Name));
            }
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPListItem al = FormExtenderHelper.GetTabsSettingsItemByTitle(ListID.ToString());
                if (al != null)
                {
                    // A stored theme is selected only when a folder with that name exists. With no
                    // stored theme, or no settings item, "Default" is selected if that folder
                    // exists; otherwise the dropdown keeps its first entry.
                    if (al["VTabTheme"] != null && !string.IsNullOrEmpty(al["VTabTheme"].ToString()))
                    {
                        string sThemeV = al["VTabTheme"].ToString();
                        ListItem liT2 = ddlTabsTheme.Items.FindByValue(sThemeV);
                        if (liT2 != null)
                        {
                            liT2.Selected = true;
                        }
                    }
                    else
                    {
                        ListItem liT2 = ddlTabsTheme.Items.FindByValue("Default");
                        if (liT2 != null)
                        {
                            liT2.Selected = true;
                        }
                    }
                    if (al["VTabAsBlock"] != null)
                    {
                        // These values are cast directly to bool and are applied only when the
                        // settings item holds them.
                        cbShowTabsAsBlocks.Checked = (bool)al["VTabAsBlock"];
                    }
                    if (al["VHideEmptyTabs"] != null)
                    {
                        cbHideEmptyTabs.Checked = (bool)al["VHideEmptyTabs"];
                    }
                }
                else
                {
                    ListItem liT2 = ddlTabsTheme.Items.FindByValue("Default");
                    if (liT2 != null)
                    {
                        liT2.Selected = true;
                    }
                }
            });
        }

        /// <summary>
        /// Copies the selected tab's stored settings into the three radio lists, group lists,
        /// people editors and filter builders. The filter builders are reset first by
        /// BindQueryBuilders. With no selected tab or no matching row, only that reset happens.
        /// </summary>
        private void FillTabSettings()
        {
            #region fill
            BindQueryBuilders();
            DataRow dr = null;
            if (!string.IsNullOrEmpty(lbTabNames.SelectedValue))
            {
                DataRow[] drs = TabsSource.Select("ID=" + lbTabNames.SelectedValue);
                if (drs != null && drs.Length > 0)
                {
                    dr = drs[0];
                }
            }
            if (dr != null)
            {
                #region view
                // The mode is derived from the stored data. The show flag "1" with at least one
                // matching group or user gives mode "2", the show flag alone gives "1", and any
                // other flag gives "0".
                bool bShowViewForm = false;
                if (dr["VTabShowOnViewForm"] != null)
                {
                    bShowViewForm = dr["VTabShowOnViewForm"].ToString() == "1";
                }
                if (bShowViewForm)
                {
                    bool bViewSettingsSet = false;
                    divTVCaml.Visible = true;
                    foreach (ListItem li in cblTSViewForm.Items)
                    {
                        li.Selected = false;
                    }
                    if (dr["VTabViewAllowedGroups"] != null)
                    {
                        string sGroups = dr["VTabViewAllowedGroups"].ToString();
                        if (!string.IsNullOrEmpty(sGroups))
                        {
                            // RemoveEmptyEntries means an empty or separator-only string yields no
                            // names. Only groups that still exist in the web can be ticked, so a
                            // stored name for a deleted group is not counted.
                            string[] arrGroups = sGroups.Split(new string[] { _cSplitSequence }, StringSplitOptions.RemoveEmptyEntries);
                            List<string> lGroups = new List<string>(arrGroups);
                            if (arrGroups != null && arrGroups.Length > 0)
                            {
                                foreach (ListItem li in cblTSViewForm.Items)
                                {
                                    if (lGroups.Contains(li.Value))
                                    {
                                        li.Selected = true;
                                        bViewSettingsSet = true;
                                    }
                                }
                            }
                        }
                    }
                    if (dr["VTabViewAllowedUsers"] != null)
                    {
                        string sUsers = dr["VTabViewAllowedUsers"].ToString();
                        string[] arrUsers = sUsers.Split(new string[] { _cSplitSequence }, StringSplitOptions.RemoveEmptyEntries);
                        if (arrUsers != null && arrUsers.Length > 0)
                        {
                            ArrayList peEntities = new ArrayList();
                            foreach (string sU in arrUsers)
                            {
                                PickerEntity pe = new PickerEntity();
                                pe.Key = sU;
                                // Each stored key is wrapped in a PickerEntity and passed through
                                // the editor's ValidateEntity before being shown. Any key at all
                                // counts as a setting, so mode "2" is chosen.
                                pe = peTSViewForm.ValidateEntity(pe);
                                peEntities.Add(pe);
                            }
                            if (peEntities.Count > 0)
                            {
                                peTSViewForm.UpdateEntities(peEntities);
                                bViewSettingsSet = true;
                            }
                        }
                    }
                    else
                    {
                        peTSViewForm.Entities.Clear();
                    }

                    // Mode "1" clears the pickers as well as disabling them, so a later save in
                    // mode "1" stores empty user and group lists.
                    if (bViewSettingsSet)
                    {
                        rblTSViewForm.SelectedValue = "2";
                        cblTSViewForm.Enabled = peTSViewForm.Enabled = true;
                    }
                    else
                    {
                        rblTSViewForm.SelectedValue = "1";
                        cblTSViewForm.Enabled = peTSViewForm.Enabled = false;
                        foreach (ListItem li in cblTSViewForm.Items)
                        {
                            li.Selected = false;
                        }
                        peTSViewForm.UpdateEntities(new ArrayList());
                    }

                    // A stored filter goes straight into the provider's CamlSource, and the node
                    // collection is cleared. An empty filter also clears the source and rebinds
                    // the builder.
                    if (dr["VTabViewCamlFilter"] != null)
                    {
                        if (!string.IsNullOrEmpty(dr["VTabViewCamlFilter"].ToString()))
                        {
                            ((CamlFilterExpressionProvider)ftvBuilder.Provider).CamlSource = dr["VTabViewCamlFilter"].ToString();
                            ftvBuilder.ClearNodeCollection();
                        }
                        else
                        {
                            ((CamlFilterExpressionProvider)ftvBuilder.Provider).CamlSource = string.Empty;
                            ftvBuilder.ClearNodeCollection();
                            ftvBuilder.DataBind();
                        }
                    }
                    else
                    {
                        ((CamlFilterExpressionProvider)ftvBuilder.Provider).CamlSource = string.Empty;
                        ftvBuilder.ClearNodeCollection();
                        ftvBuilder.DataBind();
                    }

                }
                else
                {
                    // Mode "0": the pickers are disabled and emptied, and the filter panel is
                    // hidden.
                    rblTSViewForm.SelectedValue = "0";
                    cblTSViewForm.Enabled = peTSViewForm.Enabled = false;
                    peTSViewForm.UpdateEntities(new ArrayList());
                    foreach (ListItem li in cblTSViewForm.Items)
                    {
                        li.Selected = false;
                    }
                    divTVCaml.Visible = false;
                }
                #endregion
                #region edit
                // Same steps as the view form, using the edit-form columns, pickers and filter
                // builder.
                bool bShowEditForm = false;
                if (dr["VTabShowOnEditForm"] != null)
                {
                    bShowEditForm = dr["VTabShowOnEditForm"].ToString() == "1";
                }
                if (bShowEditForm)
                {
                    bool bEditSettingsSet = false;
                    divTECaml.Visible = true;
                    foreach (ListItem li in cblTSEditForm.Items)
                    {
                        li.Selected = false;
                    }
                    if (dr["VTabEditAllowedGroups"] != null)
                    {
                        string sGroups = dr["VTabEditAllowedGroups"].ToString();
                        if (!string.IsNullOrEmpty(sGroups))
                        {
                            string[] arrGroups = sGroups.Split(new string[] { _cSplitSequence }, StringSplitOptions.RemoveEmptyEntries);
                            List<string> lGroups = new List<string>(arrGroups);
                            if (arrGroups != null && arrGroups.Length > 0)
                            {
                                foreach (ListItem li in cblTSEditForm.Items)
                                {
                                    if (lGroups.Contains(li.Value))
                                    {
                                        li.Selected = true;
                                        bEditSettingsSet = true;
                                    }
                                }
                            }
                        }
                    }
                    if (dr["VTabEditAllowedUsers"] != null)
                    {
                        string sUsers = dr["VTabEditAllowedUsers"].ToString();
                        string[] arrUsers = sUsers.Split(new string[] { _cSplitSequence }, StringSplitOptions.RemoveEmptyEntries);
                        if (arrUsers != null && arrUsers.Length > 0)
                        {
                            ArrayList peEntities = new ArrayList();
                            foreach (string sU in arrUsers)
                            {
                                PickerEntity pe = new PickerEntity();
                                pe.Key = sU;
                                pe = peTSEditForm.ValidateEntity(pe);
                                peEntities.Add(pe);
                            }
                            if (peEntities.Count > 0)
                            {
                                peTSEditForm.UpdateEntities(peEntities);
                                bEditSettingsSet = true;
                            }
                        }
                    }
                    else
                    {
                        peTSEditForm.Entities.Clear();
                    }

                    if (bEditSettingsSet)
                    {
                        rblTSEditForm.SelectedValue = "2";
                        cblTSEditForm.Enabled = peTSEditForm.Enabled = true;
                    }
                    else
                    {
                        rblTSEditForm.SelectedValue = "1";
                        cblTSEditForm.Enabled = peTSEditForm.Enabled = false;
                        peTSEditForm.UpdateEntities(new ArrayList());
                        foreach (ListItem li in cblTSEditForm.Items)
                        {
                            li.Selected = false;
                        }
                    }

                    if (dr["VTabEditCamlFilter"] != null)
                    {
                        if (!string.IsNullOrEmpty(dr["VTabEditCamlFilter"].ToString()))
                        {
                            ((CamlFilterExpressionProvider)fteBuilder.Provider).CamlSource = dr["VTabEditCamlFilter"].ToString();
                            fteBuilder.ClearNodeCollection();
                        }
                        else
                        {
                            ((CamlFilterExpressionProvider)fteBuilder.Provider).CamlSource = string.Empty;
                            fteBuilder.ClearNodeCollection();
                            fteBuilder.DataBind();
                        }
                    }
                    else
                    {
                        ((CamlFilterExpressionProvider)fteBuilder.Provider).CamlSource = string.Empty;
                        fteBuilder.ClearNodeCollection();
                        fteBuilder.DataBind();
                    }
                }
                else
                {
                    rblTSEditForm.SelectedValue = "0";
                    cblTSEditForm.Enabled = peTSEditForm.Enabled = false;
                    peTSEditForm.UpdateEntities(new ArrayList());
                    foreach (ListItem li in cblTSEditForm.Items)
                    {
                        li.Selected = false;
                    }
                    divTECaml.Visible = false;
                }
                #endregion
                // The new form follows the same steps but has no filter columns and no filter
                // panel.
                bool bShowNewForm = false;
                if (dr["VTabShowOnNewForm"] != null)
                {
                    bShowNewForm = dr["VTabShowOnNewForm"].ToString() == "1";
                }
                if (bShowNewForm)
                {
                    bool bNewSettingsSet = false;
                    foreach (ListItem li in cblTSNewForm.Items)
                    {
                        li.Selected = false;
                    }
                    if (dr["VTabNewAllowedGroups"] != null)
                    {
                        string sGroups = dr["VTabNewAllowedGroups"].ToString();
                        if (!string.IsNullOrEmpty(sGroups))
                        {
                            string[] arrGroups = sGroups.Split(new string[] { _cSplitSequence }, StringSplitOptions.RemoveEmptyEntries);
                            List<string> lGroups = new List<string>(arrGroups);
                            if (arrGroups != null && arrGroups.Length > 0)
                            {
                                foreach (ListItem li in cblTSNewForm.Items)
                                {
                                    if (lGroups.Contains(li.Value))
                                    {
                                        li.Selected = true;
                                        bNewSettingsSet = true;
                                    }
                                }
                            }
                        }
                    }
                    if (dr["VTabNewAllowedUsers"] != null)
                    {
                        string sUsers = dr["VTabNewAllowedUsers"].ToString();
                        string[] arrUsers = sUsers.Split(new string[] { _cSplitSequence }, StringSplitOptions.RemoveEmptyEntries);
                        if (arrUsers != null && arrUsers.Length > 0)
                        {
                            ArrayList peEntities = new ArrayList();
                            foreach (string sU in arrUsers)
                            {
                                PickerEntity pe = new PickerEntity();
                                pe.Key = sU;
                                pe = peTSNewForm.ValidateEntity(pe);
                                peEntities.Add(pe);
                            }
                            if (peEntities.Count > 0)
                            {
                                peTSNewForm.UpdateEntities(peEntities);
                                bNewSettingsSet = true;
                            }
                        }
                    }
                    else
                    {
                        peTSNewForm.Entities.Clear();
                    }
                    if (bNewSettingsSet)
                    {
                        cblTSNewForm.Enabled = peTSNewForm.Enabled = true;
                        rblTSNewForm.SelectedValue = "2";
                    }
                    else
                    {
                        rblTSNewForm.SelectedValue = "1";
                        cblTSNewForm.Enabled = peTSNewForm.Enabled = false;
                        peTSNewForm.UpdateEntities(new ArrayList());
                        foreach (ListItem li in cblTSNewForm.Items)
                        {
                            li.Selected = false;
                        }
                    }
                }
                else
                {
                    rblTSNewForm.SelectedValue = "0";
                    cblTSNewForm.Enabled = peTSNewForm.Enabled = false;
                    peTSNewForm.UpdateEntities(new ArrayList());
                    foreach (ListItem li in cblTSNewForm.Items)
                    {
                        li.Selected = false;
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Writes the permission and filter controls back into the row of the given tab ID, the
        /// reverse of FillTabSettings. Callers pass CurrentTab before changing the selection; an ID
        /// of 0 or one with no row is ignored.
        /// </summary>
        private void SaveTabSettingsControlState(int iTabID)
        {
            if (iTabID != 0 && TabsSource != null)
            {
                DataRow[] drs = TabsSource.Select("ID=" + iTabID.ToString());
                if (drs != null && drs.Length > 0)
                {
                    DataRow dr = drs[0];
                    #region fill data to Viewform settings
                    string strGroups = string.Empty;
                    string strUsers = string.Empty;
                    List<string> lstVal = new List<string>();
                    ArrayList tmpEntities = null;
                    // Groups and users are collected only in mode "2"; in modes "0" and "1" both
                    // strings stay empty. For example, ticking "Owners" and "Members" stores
                    // "Owners^#$#^Members".
                    if (rblTSViewForm.SelectedValue == "2")
                    {
                        lstVal = new List<string>();
                        #region save the list of selected groups
                        foreach (ListItem li in cblTSViewForm.Items)
                        {
                            if (li.Selected)
                            {
                                lstVal.Add(li.Value);
                            }
                        }
                        strGroups = string.Join(_cSplitSequence, lstVal.ToArray());
                        #endregion
                        lstVal = new List<string>();
                        #region save the list of selected users
                        // Only entities marked as resolved are kept. Their keys are the values
                        // that FillTabSettings later validates again.
                        tmpEntities = peTSViewForm.ResolvedEntities;
                        foreach (PickerEntity pe in tmpEntities)
                        {
                            if (pe.IsResolved)
                            {
                                lstVal.Add(pe.Key);
                            }
                        }
                        strUsers = string.Join(_cSplitSequence, lstVal.ToArray());
                        #endregion
                    }
                    // Modes "1" and "2" both set the show flag to "1", and mode "0" sets it to
                    // "0". The stored string is what the save handler compares with "1".
                    dr["VTabShowOnViewForm"] = (rblTSViewForm.SelectedValue == "1" || rblTSViewForm.SelectedValue == "2" ? "1" : "0");
                    dr["VTabViewAllowedUsers"] = strUsers;
                    dr["VTabViewAllowedGroups"] = strGroups;
                    // The builder is saved before its CamlSource is read, so the stored filter
                    // reflects the builder's current state. Mode "0" stores an empty filter.
                    if (rblTSViewForm.SelectedValue == "1" || rblTSViewForm.SelectedValue == "2")
                    {
                        ftvBuilder.Save();
                        dr["VTabViewCamlFilter"] = ((CamlFilterExpressionProvider)ftvBuilder.Provider).CamlSource;
                    }
                    else
                    {
                        dr["VTabViewCamlFilter"] = string.Empty;
                    }
                    TabsSource.AcceptChanges();
                    #endregion
                    #region fill data to EditForm settings

                    strGroups = string.Empty;
                    strUsers = string.Empty;
                    lstVal = new List<string>();
                    tmpEntities = null;
                    if (rblTSEditForm.SelectedValue == "2")
                    {
                        lstVal = new List<string>();
                        #region save the list of selected groups
                        foreach (ListItem li in cblTSEditForm.Items)
                        {
                            if (li.Selected)
                            {
                                lstVal.Add(li.Value);
                            }
                        }
                        strGroups = string.Join(_cSplitSequence, lstVal.ToArray());
                        #endregion
                        lstVal = new List<string>();
                        #region save the list of selected users
                        tmpEntities = peTSEditForm.ResolvedEntities;
                        foreach (PickerEntity pe in tmpEntities)
                        {
                            if (pe.IsResolved)
                            {
                                lstVal.Add(pe.Key);
                            }
                        }
                        strUsers = string.Join(_cSplitSequence, lstVal.ToArray());
                        #endregion
                    }
                    // Edit-form values follow the same rules as the view form, including its
                    // filter.
                    dr["VTabShowOnEditForm"] = (rblTSEditForm.SelectedValue == "1" || rblTSEditForm.SelectedValue == "2" ? "1" : "0");
                    dr["VTabEditAllowedUsers"] = strUsers;
                    dr["VTabEditAllowedGroups"] = strGroups;
                    if (rblTSEditForm.SelectedValue == "1" || rblTSEditForm.SelectedValue == "2")
                    {
                        fteBuilder.Save();
                        dr["VTabEditCamlFilter"] = ((CamlFilterExpressionProvider)fteBuilder.Provider).CamlSource;
                    }
                    else
                    {
                        dr["VTabEditCamlFilter"] = string.Empty;
                    }
                    TabsSource.AcceptChanges();
                    #endregion
                    #region fill data to NewForm settings

                    strGroups = string.Empty;
                    strUsers = string.Empty;
                    lstVal = new List<string>();
                    tmpEntities = null;
                    // The new form stores only the show flag, users and groups; it has no filter
                    // column.
                    if (rblTSNewForm.SelectedValue == "2")
                    {
                        lstVal = new List<string>();
                        #region save the list of selected groups
                        foreach (ListItem li in cblTSNewForm.Items)
                        {
                            if (li.Selected)
                            {
                                lstVal.Add(li.Value);
                            }
                        }
                        strGroups = string.Join(_cSplitSequence, lstVal.ToArray());
                        #endregion
                        lstVal = new List<string>();
                        #region save the list of selected users
                        tmpEntities = peTSNewForm.ResolvedEntities;
                        foreach (PickerEntity pe in tmpEntities)
                        {
                            if (pe.IsResolved)
                            {
                                lstVal.Add(pe.Key);
                            }
                        }
                        strUsers = string.Join(_cSplitSequence, lstVal.ToArray());
                        #endregion
                    }
                    dr["VTabShowOnNewForm"] = (rblTSNewForm.SelectedValue == "1" || rblTSNewForm.SelectedValue == "2" ? "1" : "0");
                    dr["VTabNewAllowedUsers"] = strUsers;
                    dr["VTabNewAllowedGroups"] = strGroups;
                    TabsSource.AcceptChanges();
                    #endregion
                }
            }
        }

        /// <summary>
        /// A list passes when its template is one of those named, or when its base type is document
        /// library, generic list or issue. Because of that last clause, any list with one of those
        /// base types passes whatever its template.
        /// </summary>
        internal bool IsSupportedList(SPList list)
        {
            return list.BaseTemplate == SPListTemplateType.GenericList ||
                    list.BaseTemplate == SPListTemplateType.Events ||
                    list.BaseTemplate == SPListTemplateType.Tasks ||
                    list.BaseTemplate == SPListTemplateType.Contacts ||
                    list.BaseTemplate == SPListTemplateType.CustomGrid ||
                    list.BaseTemplate == SPListTemplateType.IssueTracking ||
                    list.BaseTemplate == SPListTemplateType.DocumentLibrary ||
                    (list.BaseType == SPBaseType.DocumentLibrary || list.BaseType == SPBaseType.GenericList || list.BaseType == SPBaseType.Issue);
        }

        /// <summary>
        /// Adds a FormExtenderWebPart to the list's display, edit and new form pages, placing it
        /// just after the first ListFormWebPart on each page. A page that already has one is left
        /// unchanged. Errors are caught, and unsafe updates are switched off again.
        /// </summary>
        private void GiveSPSiteCollectionOwnersAndOwnerGroupsRights()
        {
            // The SPSite is created inside the elevated delegate, so it and the web opened from it
            // run with elevated rights instead of the current user's.
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                using (SPSite site = new SPSite(SPContext.Current.Web.Url))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        try
                        {
                            web.AllowUnsafeUpdates = true;
                            SPList list = web.Lists[this.ListID];
                            if (!this.IsSupportedList(list))
                            {
                                return;
                            }
                            // The display form page is handled first. The zone and index of its
                            // first ListFormWebPart decide where the new part goes: zoneIndex + 1
                            // places it right after that part.
                            string pageUrl = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
                            SPFile file = web.GetFile(pageUrl);
                            SPLimitedWebPartManager webpartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                            string zoneId = string.Empty;
                            int zoneIndex = 0;
                            bool hasExtension = false;
                            foreach (System.Web.UI.WebControls.WebParts.WebPart webPart in webpartManager.WebParts)
                            {
                                if (webPart is FormExtenderWebPart)
                                {
                                    hasExtension = true;
                                    break;
                                }
                            }
                            foreach (System.Web.UI.WebControls.WebParts.WebPart webPart in webpartManager.WebParts)
                            {
                                if (webPart is ListFormWebPart)
                                {
                                    zoneId = webpartManager.GetZoneID(webPart);
                                    zoneIndex = webPart.ZoneIndex;
                                    break;
                                }
                            }
                            // A part is added only when the page has none yet and a
                            // ListFormWebPart was found. A page without a list form part keeps
                            // zoneId empty and is skipped.
                            if (!hasExtension && !string.IsNullOrEmpty(zoneId))
                            {
                                FormExtenderWebPart newWebPart = new FormExtenderWebPart();
                                webpartManager.AddWebPart(newWebPart, zoneId, zoneIndex + 1);
                            }

                            // The edit form page goes through the same search and insert as the
                            // display form.
                            pageUrl = list.Forms[PAGETYPE.PAGE_EDITFORM].Url;
                            file = web.GetFile(pageUrl);
                            webpartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                            zoneId = string.Empty;
                            zoneIndex = 0;
                            hasExtension = false;
                            foreach (System.Web.UI.WebControls.WebParts.WebPart webPart in webpartManager.WebParts)
                            {
                                if (webPart is FormExtenderWebPart)
                                {
                                    hasExtension = true;
                                    break;
                                }
                            }
                            foreach (System.Web.UI.WebControls.WebParts.WebPart webPart in webpartManager.WebParts)
                            {
                                if (webPart is ListFormWebPart)
                                {
                                    zoneId = webpartManager.GetZoneID(webPart);
                                    zoneIndex = webPart.ZoneIndex;
                                    break;
                                }
                            }
                            if (!hasExtension && !string.IsNullOrEmpty(zoneId))
                            {
                                FormExtenderWebPart newWebPart = new FormExtenderWebPart();
                                webpartManager.AddWebPart(newWebPart, zoneId, zoneIndex + 1);
                            }

                            pageUrl = list.Forms[PAGETYPE.PAGE_NEWFORM].Url;
                            file = web.GetFile(pageUrl);
                            webpartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                            zoneId = string.Empty;
                            zoneIndex = 0;
                            // The new form page is last, so an existing part simply ends the
                            // method early, after switching unsafe updates off.
                            foreach (System.Web.UI.WebControls.WebParts.WebPart webPart in webpartManager.WebParts)
                            {
                                if (webPart is FormExtenderWebPart)
                                {
                                    web.AllowUnsafeUpdates = false;
                                    return;
                                }
                            }
                            foreach (System.Web.UI.WebControls.WebParts.WebPart webPart in webpartManager.WebParts)
                            {
                                if (webPart is ListFormWebPart)
                                {
                                    zoneId = webpartManager.GetZoneID(webPart);
                                    zoneIndex = webPart.ZoneIndex;
                                    break;
                                }
                            }
                            if (!string.IsNullOrEmpty(zoneId))
                            {
                                FormExtenderWebPart newWebPart = new FormExtenderWebPart();
                                webpartManager.AddWebPart(newWebPart, zoneId, zoneIndex + 1);
                            }

                            web.AllowUnsafeUpdates = false;
                        }
                        catch (Exception)
                        {
                            // Any failure on any page stops the remaining pages and is not
                            // reported; only the unsafe-update flag is reset.
                            web.AllowUnsafeUpdates = false;
                        }
                    }
                }
            });
        }

        #endregion
    }
}
