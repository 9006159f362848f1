/*
 * Provides the per-list settings panel for the list form extender. It lists the stored field
 * settings in a grid, adds or removes a FormExtenderWebPart on the list's display, edit and new
 * forms, saves field-alignment options and keeps the users and groups who may manage these
 * settings besides site administrators. The list always comes from the ListId query parameter, and
 * reads or writes of the settings item or form pages go through
 * SPSecurity.RunWithElevatedPrivileges, opening a fresh SPSite inside the delegate. OnInit wires
 * the handlers and sets the FieldsDAL connection. OnLoad binds data on the first request, then
 * refreshes the extender status, enforces access and enables the admin-only controls. Small nested
 * classes carry inputs and results into and out of the elevated delegates.
 */
namespace Prirador.SharePoint.FormExtender
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.WebPartPages;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.Security.Permissions;
    using System.Web.UI.HtmlControls;
    using System.Web.UI;
    using System.Web.UI.WebControls.WebParts;
    using System.Web.UI.WebControls;

    /// <summary>
    /// User control whose visible state (message label, status link, shown sections) is set by
    /// CheckExtenderStatus; handlers that change forms or settings call it again so the panel
    /// matches what was just saved.
    /// </summary>
    [CLSCompliant(false)]
    public class VFESettingsControl : UserControl
    {
        /// <summary>
        /// Separator between entries in the stored allowed-group and allowed-user strings; the save
        /// handler joins with it and the load and permission code split on it with empty entries
        /// dropped, so both sides must use this same constant or stored values stop matching.
        /// </summary>
        private const string delimiter = "^#$#^";

        /// <summary>
        /// lbMessage is the single status line that the add, delete and status code all overwrite,
        /// so the last writer in a request decides what the user sees.
        /// </summary>
        protected System.Web.UI.WebControls.Label lbMessage;
        protected System.Web.UI.WebControls.DataGrid dgFieldsSettings;
        protected System.Web.UI.WebControls.LinkButton lbNewFieldSettings;
        protected System.Web.UI.WebControls.LinkButton lbChangeFEStatus;
        /// <summary>
        /// divWrapper holds the whole panel and is hidden for unsupported lists;
        /// divExtenderStatusLink and divFieldsAlign are shown or hidden by CheckExtenderStatus.
        /// </summary>
        protected HtmlGenericControl divWrapper;
        protected HtmlGenericControl divExtenderStatusLink;
        protected HtmlGenericControl divFieldsAlign;
        /// <summary>
        /// Border colours are stored and shown as plain text; only surrounding whitespace is
        /// trimmed on save.
        /// </summary>
        protected System.Web.UI.WebControls.TextBox tbTBColor;
        protected System.Web.UI.WebControls.TextBox tbLBColor;
        protected System.Web.UI.WebControls.Button btnSaveFieldsAlign;
        protected System.Web.UI.WebControls.CheckBox cbPlaceFieldTitleOverFieldValue;
        protected HtmlGenericControl divSecurity;
        /// <summary>
        /// Items carry the group name as both text and value, and stored group strings are matched
        /// against that value.
        /// </summary>
        protected System.Web.UI.WebControls.CheckBoxList cblAllowedGroups;
        /// <summary>
        /// Picker entity keys are what gets stored, and CheckIfUserHasPermissions later compares
        /// them with the current user's LoginName.
        /// </summary>
        protected PeopleEditor peAllowedUsers;
        protected System.Web.UI.WebControls.Button btnSaveAllowedUsers;

        /// <summary>
        /// Default passed to FieldsDAL.SetFESConnectionString in OnInit; the attributes allow a
        /// shared personalized value to replace it while keeping it out of the property browser.
        /// </summary>
        private string localization = "1033.English";
        [WebBrowsable(false), Personalizable(true), WebPartStorage(Storage.Shared)]
        public string Localization
        {
            get { return this.localization; }
            set { this.localization = value; }
        }

        #region Protected properties

        /// <summary>
        /// Read from the query string on every access; a missing parameter gives Guid.Empty, and a
        /// value that is not a GUID makes the Guid constructor throw a FormatException. Every
        /// lookup of the list, settings item and field table keys off this value.
        /// </summary>
        protected Guid ListId
        {
            get
            {
                return Request["ListId"] != null ? new Guid(Request["ListId"]) : Guid.Empty;
            }
        }

        #endregion        

        #region EventHandlers

        /// <summary>
        /// The picker is configured on every request before any binding, because
        /// LoadSettingsFromList resolves stored keys through it.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.peAllowedUsers.AllowEmpty = this.peAllowedUsers.AllowTypeIn = true;
            this.peAllowedUsers.SelectionSet = "User";
            this.peAllowedUsers.ValidatorEnabled = true;

            // Data is bound only on the first request; on postback the grid, checkbox list and
            // picker keep their posted and view-state values, so the save handlers see what the
            // user edited rather than what is stored.
            if (!this.Page.IsPostBack)
            {
                this.BindGrid();
                // Groups must be listed before LoadSettingsFromList runs, since it only ticks
                // items that already exist in cblAllowedGroups.
                this.BindUsersAndGroups();
                this.LoadSettingsFromList();
            }

            // Runs on every request after the grid is bound, because its choice between the
            // add-settings message and the Enable link depends on the grid's row count; it also
            // sets the CommandName that lbChangeFEStatus_Click reads later in the same request.
            this.CheckExtenderStatus();

            // The check comes after binding and status work; a refused user gets this exception
            // instead of the panel, and site administrators always pass.
            if (!this.CheckIfUserHasPermissions())
            {
                throw new Exception("Access denied. Only site administrators are allowed to manage these settings.");
            }

            // Only site administrators may edit the allowed groups and users; users admitted
            // through those lists see them disabled and without the save button.
            if (SPContext.Current.Web.CurrentUser.IsSiteAdmin)
            {
                this.cblAllowedGroups.Enabled = this.peAllowedUsers.Enabled = this.btnSaveAllowedUsers.Visible = true;
            }
            else
            {
                this.cblAllowedGroups.Enabled = this.peAllowedUsers.Enabled = this.btnSaveAllowedUsers.Visible = false;
            }
        }

        private void LoadSettingsFromList()
        {
            // Runs the loader elevated so the settings item is read regardless of the current
            // user's own permissions.
            SPSecurity.RunWithElevatedPrivileges(LoadSettingsFromListWithElevatedPrivileges);
        }

        /// <summary>
        /// Fills the alignment, colour, group and user controls from the settings item for ListId;
        /// when no item exists the controls keep their markup defaults. Each column is applied only
        /// when non-null, so a partly filled item sets just the columns it has.
        /// </summary>
        private void LoadSettingsFromListWithElevatedPrivileges()
        {
            // A new SPSite is opened from the context site's ID so its objects are created under
            // the elevated identity; the using blocks dispose them.
            using (var site = new SPSite(SPContext.Current.Site.ID))
            {
                using (var web = site.OpenWeb())
                {
                    var settingsItem = FormExtenderHelper.FindTabsSettingsItem(web, this.ListId.ToString());
                    if (settingsItem != null)
                    {
                        if (settingsItem["VPFLOFV"] != null)
                        {
                            // Direct cast, so the column must hold a boolean value for this to
                            // succeed.
                            this.cbPlaceFieldTitleOverFieldValue.Checked = (bool)settingsItem["VPFLOFV"];
                        }

                        if (settingsItem["VTopBorderColor"] != null)
                        {
                            this.tbTBColor.Text = settingsItem["VTopBorderColor"].ToString();
                        }

                        if (settingsItem["VLeftBorderColor"] != null)
                        {
                            this.tbLBColor.Text = settingsItem["VLeftBorderColor"].ToString();
                        }

                        var selectedUsers = string.Empty;
                        var selectedGroups = string.Empty;
                        if (settingsItem["VSettingsAllowedGroups"] != null)
                        {
                            selectedGroups = settingsItem["VSettingsAllowedGroups"].ToString();
                            if (!string.IsNullOrEmpty(selectedGroups))
                            {
                                // Example: a stored "Owners^#$#^Members" splits into Owners and
                                // Members, and only checkbox items whose value equals one of them
                                // exactly are ticked; names with no matching item are ignored.
                                var arrGroups = selectedGroups.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
                                var lstGroups = new List<string>(arrGroups);
                                if(arrGroups != null && arrGroups.Length > 0)
                                {
                                    foreach(ListItem li in cblAllowedGroups.Items)
                                    {
                                        if (lstGroups.Contains(li.Value))
                                        {
                                            li.Selected = true;
                                        }
                                    }
                                }
                            }
                        }

                        if (settingsItem["VSettingsAllowedUsers"] != null)
                        {
                            selectedUsers = settingsItem["VSettingsAllowedUsers"].ToString();
                            if (!string.IsNullOrEmpty(selectedUsers))
                            {
                                var arrUsers = selectedUsers.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
                                var prcs = new ArrayList();
                                foreach (var item in arrUsers)
                                {
                                    // Each stored key is wrapped in a PickerEntity and resolved by
                                    // the picker, so the editor shows resolved entries; all
                                    // entries are collected first and handed to UpdateEntities in
                                    // a single call.
                                    var prc = new PickerEntity();
                                    prc.Key = item;
                                    prc = this.peAllowedUsers.ValidateEntity(prc);
                                    prcs.Add(prc);
                                }
                                if (prcs.Count > 0)
                                {
                                    this.peAllowedUsers.UpdateEntities(prcs);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Site administrators always pass. Otherwise the stored group and user strings are read
        /// elevated, and the user passes if they belong to any stored group or their LoginName
        /// equals any stored user key. When both lists are empty only site administrators get in.
        /// Example: stored users "userA" and no groups lets in exactly the user whose LoginName is
        /// "userA".
        /// </summary>
        private bool CheckIfUserHasPermissions()
        {
            bool result = false;
            var curUser = SPContext.Current.Web.CurrentUser;
            if (curUser.IsSiteAdmin)
            {
                return true;
            }
            var storedGroups = string.Empty;
            var storedUsers = string.Empty;
            // The locals are captured by the delegate, so the values read under elevation are
            // available after it returns.
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                using (var site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (var web = site.OpenWeb())
                    {
                        var settingsItem = FormExtenderHelper.FindTabsSettingsItem(web, this.ListId.ToString());
                        if (settingsItem != null)
                        {
                            if (settingsItem["VSettingsAllowedGroups"] != null)
                            {
                                storedGroups = settingsItem["VSettingsAllowedGroups"].ToString();
                            }
                            if (settingsItem["VSettingsAllowedUsers"] != null)
                            {
                                storedUsers = settingsItem["VSettingsAllowedUsers"].ToString();
                            }
                        }
                    }
                }
            });
            // Missing or empty strings become empty arrays, and empty entries from doubled
            // delimiters are dropped, so a string made only of delimiters counts as no selection.
            var arrGroups = string.IsNullOrEmpty(storedGroups) ? new string[0] : storedGroups.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
            var arrUsers = string.IsNullOrEmpty(storedUsers) ? new string[0] : storedUsers.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
            bool anyGroupSelected = arrGroups.Length > 0;
            bool anyUserSelected = arrUsers.Length > 0;
            if (!anyUserSelected && !anyGroupSelected)
            {
                return false;
            }
            // The two flags are reused: first they record whether anything was stored, then
            // whether the current user matched.
            if (anyGroupSelected)
            {
                anyGroupSelected = false;
                foreach (var groupName in arrGroups)
                {
                    try
                    {
                        // Groups are looked up among the site collection's groups in the current
                        // user's context, not elevated; a lookup that throws is skipped by the
                        // catch, so a stored name that no longer exists simply counts as no match.
                        var tmpGr = SPContext.Current.Web.SiteGroups[groupName];
                        if (tmpGr != null && tmpGr.ContainsCurrentUser)
                        {
                            anyGroupSelected = true;
                            break;
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }
            }
            if (anyUserSelected)
            {
                anyUserSelected = false;
                foreach (var userKey in arrUsers)
                {
                    // Exact, case-sensitive string comparison against the stored picker keys.
                    if (userKey == curUser.LoginName)
                    {
                        anyUserSelected = true;
                        break;
                    }
                }
            }
            result = (anyGroupSelected || anyUserSelected);
            return result;
        }

        /// <summary>
        /// Offers the groups of the current web (SPWeb.Groups), each with its name as text and
        /// value; the list is cleared first so repeated calls do not duplicate items.
        /// </summary>
        private void BindUsersAndGroups()
        {
            this.cblAllowedGroups.Items.Clear();
            var allGroups = SPContext.Current.Web.Groups;
            foreach (SPGroup group in allGroups)
            {
                this.cblAllowedGroups.Items.Add(new ListItem(group.Name, group.Name));
            }
        }

        /// <summary>
        /// Handlers are attached during Init so they are in place before postback events fire after
        /// Load. The connection is set here, before OnLoad, because CheckExtenderStatus reads its
        /// messages through FieldsDAL.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            this.dgFieldsSettings.ItemCommand += new DataGridCommandEventHandler(this.dgFieldsSettings_ItemCommand);
            this.lbNewFieldSettings.Click += new EventHandler(this.lbNewFieldSettings_Click);
            this.lbChangeFEStatus.Click += new EventHandler(this.lbChangeFEStatus_Click);
            FieldsDAL.SetFESConnectionString(this.Localization);
            this.btnSaveFieldsAlign.Click += btnSaveFieldsAlign_Click;
            this.btnSaveAllowedUsers.Click += btnSaveAllowedUsers_Click;
        }

        /// <summary>
        /// Builds both stored strings from the current control state: keys of resolved picker
        /// entries and values of ticked groups, each joined with the delimiter; unresolved picker
        /// entries are dropped. Example: keys userA and userB give "userA^#$#^userB"; with nothing
        /// selected the string stays empty, which the permission check treats as no entries.
        /// </summary>
        private void btnSaveAllowedUsers_Click(object sender, EventArgs e)
        {
            string selectedGroups = string.Empty;
            string selectedUsers = string.Empty;
            var users = new List<string>();
            var prcs = this.peAllowedUsers.ResolvedEntities;
            foreach(PickerEntity p in prcs)
            {
                if (p.IsResolved)
                {
                    users.Add(p.Key);
                }
            }
            if (users.Count > 0)
            {
                selectedUsers = string.Join(delimiter, users.ToArray());
            }
            // The same list is reset and reused to collect the ticked group names.
            users = new List<string>();
            foreach (ListItem li in this.cblAllowedGroups.Items)
            {
                if (li.Selected)
                {
                    users.Add(li.Value);
                }
            }
            if(users.Count > 0)
            {
                selectedGroups = string.Join(delimiter, users.ToArray());
            }
            FormExtenderHelper.SaveSettingsAllowed(ListId.ToString(), selectedGroups, selectedUsers);
        }

        void btnSaveFieldsAlign_Click(object sender, EventArgs e)
        {           
            // Saves the title-over-value flag and both colours for ListId; the colours are trimmed
            // but otherwise passed on as typed.
            FormExtenderHelper.SaveFieldsAlignment(ListId.ToString(), cbPlaceFieldTitleOverFieldValue.Checked,
                this.tbTBColor.Text.Trim(), this.tbLBColor.Text.Trim());
        }

        /// <summary>
        /// CommandName was set by CheckExtenderStatus during this request's OnLoad, so it reflects
        /// the state before the click; the status is checked again afterwards so the link and
        /// message flip to the new state. Any other CommandName does nothing.
        /// </summary>
        private void lbChangeFEStatus_Click(object sender, EventArgs e)
        {
            if(lbChangeFEStatus.CommandName == "Disable")
            {
                this.DeleteExtenderFromWP();
                this.CheckExtenderStatus();
            }
            else if(lbChangeFEStatus.CommandName == "Enable")
            {
                this.AddExtenderToWP();
                this.CheckExtenderStatus();
            }
        }

        /// <summary>
        /// Sends the user to the field-settings edit page with only ListId and no Id, for creating
        /// a new entry; Response.Redirect with true ends the current response.
        /// </summary>
        private void lbNewFieldSettings_Click(object sender, EventArgs e)
        {
            using (SPSite site = new SPSite(SPContext.Current.Web.Url))
            {
                SPWeb web = SPContext.Current.Web;
                {
                    var redirectURL = SPContext.Current.Web.Url;

                    redirectURL = redirectURL + "/_layouts/15/PriradorFormExtender/VFEEditFieldSettings.aspx?ListId=" + ListId.ToString();
                    Response.Redirect(redirectURL, true);
                }
            }
        }

        /// <summary>
        /// Edit redirects to the edit page with the row's CommandArgument as Id. Delete parses
        /// CommandArgument as an int, so a non-numeric value throws; it then removes that row,
        /// rebinds the grid and, once the last row is gone, removes the extender from the forms and
        /// refreshes the status.
        /// </summary>
        private void dgFieldsSettings_ItemCommand(object source, DataGridCommandEventArgs e)
        {
            if (e.CommandName == "Edit")
            {
                SPWeb web = SPContext.Current.Web;
                {
                    var redirectURL = SPContext.Current.Web.Url;

                    redirectURL = redirectURL + "/_layouts/15/PriradorFormExtender/VFEEditFieldSettings.aspx?ListId=" + ListId.ToString() + "&Id=" + e.CommandArgument.ToString();
                    Response.Redirect(redirectURL, true);
                }
            }
            else if (e.CommandName == "Delete")
            {
                FormExtenderHelper.DeleteFieldSettings(int.Parse(e.CommandArgument.ToString()));
                BindGrid();
                if (dgFieldsSettings.Items.Count == 0)
                {
                    this.DeleteExtenderFromWP();
                    this.CheckExtenderStatus();
                }
            }
        }

        private void DeleteExtenderFromWP()
        {
            // The delegate is an instance method, so ListId and lbMessage are reached from inside
            // the elevated call.
            SPSecurity.RunWithElevatedPrivileges(DeleteExtenderFromWPElevated);
        }

        private void AddExtenderToWP()
        {
            SPSecurity.RunWithElevatedPrivileges(AddExtenderToWPElevated);
        }

        /// <summary>
        /// Static entry point for adding the extender to a list without a control instance; the
        /// target web URL and list are stored on an ExtenderInstaller whose InstallOnForms runs
        /// elevated.
        /// </summary>
        internal static void InstallExtenderForList(string webUrl, Guid listId)
        {
            var installer = new ExtenderInstaller();
            installer.SiteUrl = webUrl;
            installer.TargetListId = listId;
            SPSecurity.RunWithElevatedPrivileges(installer.InstallOnForms);
        }

        #region Private methods

        /// <summary>
        /// Removes every FormExtenderWebPart from the display, new and edit forms, each through its
        /// own shared-scope web part manager. Any exception stops the remaining forms and is shown
        /// in lbMessage in red.
        /// </summary>
        private void DeleteExtenderFromWPElevated()
        {
            using (var site = new SPSite(SPContext.Current.Web.Url))
            {
                using (var web = site.OpenWeb())
                {
                    try
                    {
                        web.AllowUnsafeUpdates = true;

                        SPList list = web.Lists[ListId];
                        var url = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
                        var file = web.GetFile(url);
                        SPLimitedWebPartManager webPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                        if (webPartManager.WebParts != null && webPartManager.WebParts.Count > 0)
                        {
                            // Iterates backwards because DeleteWebPart removes from the
                            // collection, which would shift the later indexes in a forward loop.
                            for (int i = webPartManager.WebParts.Count - 1; i >= 0; i--)
                            {
                                if (webPartManager.WebParts[i] is FormExtenderWebPart)
                                {
                                    webPartManager.DeleteWebPart(webPartManager.WebParts[i]);
                                    // The success text is set only when a web part was actually
                                    // removed, so a list without an extender leaves lbMessage
                                    // unchanged.
                                    lbMessage.ForeColor = System.Drawing.Color.Green;
                                    lbMessage.Text = "Extender has been successfully deleted.";
                                }
                            }
                        }

                        url = list.Forms[PAGETYPE.PAGE_NEWFORM].Url;
                        file = web.GetFile(url);
                        webPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                        if (webPartManager.WebParts != null && webPartManager.WebParts.Count > 0)
                        {
                            for (int i = webPartManager.WebParts.Count - 1; i >= 0; i--)
                            {
                                if (webPartManager.WebParts[i] is FormExtenderWebPart)
                                {
                                    webPartManager.DeleteWebPart(webPartManager.WebParts[i]);
                                    lbMessage.ForeColor = System.Drawing.Color.Green;
                                    lbMessage.Text = "Extender has been successfully deleted.";
                                }
                            }
                        }

                        url = list.Forms[PAGETYPE.PAGE_EDITFORM].Url;
                        file = web.GetFile(url);
                        webPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                        if (webPartManager.WebParts != null && webPartManager.WebParts.Count > 0)
                        {
                            for (int i = webPartManager.WebParts.Count - 1; i >= 0; i--)
                            {
                                if (webPartManager.WebParts[i] is FormExtenderWebPart)
                                {
                                    webPartManager.DeleteWebPart(webPartManager.WebParts[i]);
                                    lbMessage.ForeColor = System.Drawing.Color.Green;
                                    lbMessage.Text = "Extender has been successfully deleted.";
                                }
                            }
                        }                        
                        // Unsafe updates are switched back off on both the success and error
                        // paths.
                        web.AllowUnsafeUpdates = false;
                    }
                    catch (Exception ex)
                    {
                        lbMessage.ForeColor = System.Drawing.Color.Red;
                        lbMessage.Text = "<b>Error:</b><br/>" + ex.Message;
                        web.AllowUnsafeUpdates = false;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a FormExtenderWebPart to the display, edit and new forms in that order, placed
        /// right after each form's ListFormWebPart in the same zone. For an unsupported list it
        /// returns without touching any form. It returns as soon as a form already holds an
        /// extender, so forms later in the order are left as they are.
        /// </summary>
        private void AddExtenderToWPElevated()
        {
            using (var site = new SPSite(SPContext.Current.Web.Url))
            {
                using (var web = site.OpenWeb())
                {
                    try
                    {
                        web.AllowUnsafeUpdates = true;

                        SPList list = web.Lists[ListId];
                        if (!CheckIfSPListSupportedFE(list))
                        {
                            return;
                        }

                        var url = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
                        var file = web.GetFile(url);
                        SPLimitedWebPartManager webPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                        // web_part_zone stays empty when no ListFormWebPart is found, and then
                        // nothing is added to that form.
                        var web_part_zone = string.Empty;
                        var web_part_zone_id = 0;
                        // Checked before searching for the ListFormWebPart so an existing extender
                        // is not duplicated on this form.
                        foreach (var webPart in webPartManager.WebParts)
                        {
                            if (webPart is FormExtenderWebPart)
                            {
                                lbMessage.ForeColor = System.Drawing.Color.Brown;
                                lbMessage.Text = "Extender has been already added to forms";
                                web.AllowUnsafeUpdates = false;
                                return;
                            }
                        }

                        foreach (System.Web.UI.WebControls.WebParts.WebPart webPart in webPartManager.WebParts)
                        {
                            if (webPart is ListFormWebPart)
                            {
                                web_part_zone = webPartManager.GetZoneID(webPart);
                                web_part_zone_id = webPart.ZoneIndex;
                                break;
                            }
                        }

                        if (!string.IsNullOrEmpty(web_part_zone))
                        {
                            var extenderWPView = new FormExtenderWebPart();
                            // Inserts at the next index in the same zone; example: a
                            // ListFormWebPart at ZoneIndex 0 puts the extender at index 1,
                            // directly below it.
                            webPartManager.AddWebPart(extenderWPView, web_part_zone, web_part_zone_id + 1);
                            lbMessage.ForeColor = System.Drawing.Color.Green;
                            lbMessage.Text = "Extender has been successfully added";
                        }

                        // The zone variables are reset for each form so a zone found on the
                        // previous page is not reused.
                        url = list.Forms[PAGETYPE.PAGE_EDITFORM].Url;
                        file = web.GetFile(url);
                        webPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                        web_part_zone = string.Empty;
                        web_part_zone_id = 0;
                        foreach (var webPart in webPartManager.WebParts)
                        {
                            if (webPart is FormExtenderWebPart)
                            {
                                lbMessage.ForeColor = System.Drawing.Color.Brown;
                                lbMessage.Text = "Extender has been already added to forms";
                                web.AllowUnsafeUpdates = false;
                                return;
                            }
                        }

                        foreach (System.Web.UI.WebControls.WebParts.WebPart webPart in webPartManager.WebParts)
                        {
                            if (webPart is ListFormWebPart)
                            {
                                web_part_zone = webPartManager.GetZoneID(webPart);
                                web_part_zone_id = webPart.ZoneIndex;
                                break;
                            }
                        }

                        if (!string.IsNullOrEmpty(web_part_zone))
                        {
                            var extenderWPEdit = new FormExtenderWebPart();
                            webPartManager.AddWebPart(extenderWPEdit, web_part_zone, web_part_zone_id + 1);
                            lbMessage.ForeColor = System.Drawing.Color.Green;
                            lbMessage.Text = "Extender has been successfully added";
                        }

                        url = list.Forms[PAGETYPE.PAGE_NEWFORM].Url;
                        file = web.GetFile(url);
                        webPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                        web_part_zone = string.Empty;
                        web_part_zone_id = 0;
                        foreach (var webPart in webPartManager.WebParts)
                        {
                            if (webPart is FormExtenderWebPart)
                            {
                                lbMessage.ForeColor = System.Drawing.Color.Brown;
                                lbMessage.Text = "Extender has been already added to forms";
                                web.AllowUnsafeUpdates = false;
                                return;
                            }
                        }

                        foreach (System.Web.UI.WebControls.WebParts.WebPart webPart in webPartManager.WebParts)
                        {
                            if (webPart is ListFormWebPart)
                            {
                                web_part_zone = webPartManager.GetZoneID(webPart);
                                web_part_zone_id = webPart.ZoneIndex;
                                break;
                            }
                        }

                        if (!string.IsNullOrEmpty(web_part_zone))
                        {
                            var extenderWPNew = new FormExtenderWebPart();
                            webPartManager.AddWebPart(extenderWPNew, web_part_zone, web_part_zone_id + 1);
                            lbMessage.ForeColor = System.Drawing.Color.Green;
                            lbMessage.Text = "Extender has been successfully added";
                        }                        
                        
                        web.AllowUnsafeUpdates = false;
                    }
                    catch (Exception ex)
                    {
                        lbMessage.ForeColor = System.Drawing.Color.Red;
                        lbMessage.Text = "<b>Error:</b><br/>" + ex.Message;
                        web.AllowUnsafeUpdates = false;
                    }
                }
            }
        }

        /// <summary>
        /// Loads the field settings table for ListId and binds it; the grid's Items.Count
        /// afterwards is what the delete handler and CheckExtenderStatus use to decide whether any
        /// settings exist.
        /// </summary>
        private void BindGrid()
        {
            DataTable dt = null;           
            dt = FormExtenderHelper.LoadFieldTabTable(ListId.ToString());

            this.dgFieldsSettings.DataSource = dt;
            this.dgFieldsSettings.DataBind();
        }

        #region Check FE Status
        /// <summary>
        /// Sets the panel to one of four states. Unsupported list: red message naming the base
        /// template, whole wrapper hidden. Extender present: alignment section and Disable link
        /// shown. No extender and no grid rows: link hidden, message asking to add settings. No
        /// extender with rows: Enable link shown. The checker's defaults are set before the
        /// elevated call because it only changes them when it finds the opposite.
        /// </summary>
        private void CheckExtenderStatus()
        {
            var checker = new ExtenderStatusChecker();
            checker.SettingsControl = this;
            checker.HasExtender = false;
            checker.IsGenericList = true;
            checker.BaseTypeName = string.Empty;
            SPSecurity.RunWithElevatedPrivileges(checker.CheckExtenderState);

            if (!checker.IsGenericList)
            {
                lbMessage.ForeColor = System.Drawing.Color.Red;
                lbMessage.Visible = true;
                lbMessage.Text = FieldsDAL.GetMessageFromConfigValue("OnlyForGenericList");
                if (!string.IsNullOrEmpty(checker.BaseTypeName))
                {
                    // BaseTypeName holds the list's BaseTemplate name recorded by the checker.
                    lbMessage.Text = lbMessage.Text + "<br/>Your list has the following base type: " + checker.BaseTypeName;
                }
                this.divWrapper.Visible = false;
                return;
            }

            if (checker.HasExtender)
            {
                this.divFieldsAlign.Visible = true;
                this.divExtenderStatusLink.Visible = true;                
                lbChangeFEStatus.Text = "Disable List Form Extender for this list";                
                lbChangeFEStatus.CommandName = "Disable";
                lbMessage.Visible = false;
                return;
            }

            this.divFieldsAlign.Visible = false;

            // A null or empty Items collection both mean no settings exist for this list.
            if (this.dgFieldsSettings.Items == null || this.dgFieldsSettings.Items.Count <= 0)
            {                
                this.divExtenderStatusLink.Visible = false;                
                lbChangeFEStatus.CommandName = "Enable";                
                lbChangeFEStatus.Text = "Enable List Form Extender for this list";                
                lbMessage.ForeColor = System.Drawing.Color.Red;                
                lbMessage.Visible = true;
                lbMessage.Text = FieldsDAL.GetMessageFromConfigValue("AddSettingsToActivate");
                return;
            }

            this.divExtenderStatusLink.Visible = true;            
            lbChangeFEStatus.Text = "Enable List Form Extender for this list";            
            lbChangeFEStatus.CommandName = "Enable";            
            lbMessage.Visible = false;
        }

        /// <summary>
        /// A list is accepted if its BaseTemplate is one of the listed templates or its BaseType is
        /// DocumentLibrary, GenericList or Issue; anything else is refused by the add, install and
        /// status code alike.
        /// </summary>
        private static bool CheckIfSPListSupportedFE(SPList list)
        {
            return list.BaseTemplate == SPListTemplateType.GenericList ||
                    list.BaseTemplate == SPListTemplateType.Events ||
                    list.BaseTemplate == SPListTemplateType.Tasks ||
                    list.BaseTemplate == SPListTemplateType.Contacts ||
                    list.BaseTemplate == SPListTemplateType.CustomGrid ||
                    (int)list.BaseTemplate == 1100 ||
                    list.BaseTemplate == SPListTemplateType.DocumentLibrary ||
                    list.BaseType == SPBaseType.DocumentLibrary ||
                    list.BaseType == SPBaseType.GenericList ||
                    list.BaseType == SPBaseType.Issue;
        }
        #endregion
        #endregion

        #endregion

        /// <summary>
        /// Carries SiteUrl and TargetListId into the parameterless delegate that
        /// RunWithElevatedPrivileges requires. InstallOnForms places the extender on the display,
        /// edit and new forms the same way AddExtenderToWPElevated does, but writes no message and
        /// swallows any exception.
        /// </summary>
        private sealed class ExtenderInstaller
        {
            public string SiteUrl;
            public Guid TargetListId;

            public void InstallOnForms()
            {
                using (var site = new SPSite(this.SiteUrl))
                {
                    using (var web = site.OpenWeb())
                    {
                        try
                        {
                            web.AllowUnsafeUpdates = true;

                            SPList list = web.Lists[this.TargetListId];
                            if (!CheckIfSPListSupportedFE(list))
                            {
                                return;
                            }

                            var formTypes = new[] { PAGETYPE.PAGE_DISPLAYFORM, PAGETYPE.PAGE_EDITFORM, PAGETYPE.PAGE_NEWFORM };
                            foreach (var formType in formTypes)
                            {
                                var file = web.GetFile(list.Forms[formType].Url);
                                SPLimitedWebPartManager webPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                                foreach (var webPart in webPartManager.WebParts)
                                {
                                    // Finding an extender on any form ends the whole install, not
                                    // just that form, so later forms in the array are not touched.
                                    if (webPart is FormExtenderWebPart)
                                    {
                                        web.AllowUnsafeUpdates = false;
                                        return;
                                    }
                                }

                                var web_part_zone = string.Empty;
                                var web_part_zone_id = 0;
                                foreach (System.Web.UI.WebControls.WebParts.WebPart webPart in webPartManager.WebParts)
                                {
                                    if (webPart is ListFormWebPart)
                                    {
                                        web_part_zone = webPartManager.GetZoneID(webPart);
                                        web_part_zone_id = webPart.ZoneIndex;
                                        break;
                                    }
                                }

                                if (!string.IsNullOrEmpty(web_part_zone))
                                {
                                    // Placed at the next index after the ListFormWebPart in its
                                    // zone; forms without one are skipped.
                                    webPartManager.AddWebPart(new FormExtenderWebPart(), web_part_zone, web_part_zone_id + 1);
                                }
                            }

                            web.AllowUnsafeUpdates = false;
                        }
                        catch (Exception)
                        {
                            web.AllowUnsafeUpdates = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes the control in and the results out of the elevated delegate. CheckExtenderState
        /// writes IsGenericList only for an unsupported list and HasExtender only when one is
        /// found, so otherwise both keep whatever the caller set.
        /// </summary>
        private sealed class ExtenderStatusChecker
        {
            public bool HasExtender;
            public bool IsGenericList;
            public string BaseTypeName;
            public VFESettingsControl SettingsControl;

            public void CheckExtenderState()
            {
                using (var site = new SPSite(SPContext.Current.Web.Url))
                {
                    using (var web = site.OpenWeb())
                    {
                        try
                        {
                            web.AllowUnsafeUpdates = true;

                            SPList list = web.Lists[this.SettingsControl.ListId];
                            // Recorded before the support check so the caller can show the
                            // template name when the list is refused.
                            this.BaseTypeName = list.BaseTemplate.ToString();
                            if (!CheckIfSPListSupportedFE(list))
                            {
                                this.IsGenericList = false;
                                return;
                            }

                            // Only the display form is inspected; the result says nothing about
                            // the edit and new forms.
                            var url = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
                            var file = web.GetFile(url);
                            SPLimitedWebPartManager webPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                            foreach (var webPart in webPartManager.WebParts)
                            {
                                if (webPart is FormExtenderWebPart)
                                {
                                    this.HasExtender = true;
                                    web.AllowUnsafeUpdates = false;
                                    return;
                                }
                            }                                                       
                        }
                        finally
                        {
                            // Runs on every exit path, including the early returns and any
                            // exception, which has no catch here and propagates out of the
                            // elevated call to CheckExtenderStatus.
                            web.AllowUnsafeUpdates = false;
                        }
                    }
                }
            }
        }
    }
}
