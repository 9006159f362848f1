/*
 * Provides the settings screen for one SharePoint list's form designer. It shows the saved form
 * configurations in a grid with Edit, Delete and Design commands, each of which opens a popup, and
 * lets site admins choose which site groups and users may manage them. On the first request,
 * GetGroups fills the group checkboxes and people picker from the stored permission item. OnLoad
 * then gates the page through IsUserHaveAccess, rejects document libraries and unusable list ids,
 * and binds the grid. Saving joins the chosen groups and resolved users with a custom delimiter
 * and passes them to LFDListUtilities. VFDSettingsPage points its back link at the list's settings
 * page or at the site home.
 */
#region Using Directives

using System;
using System.Web;
using System.Linq;
using System.Security;
using System.Web.UI;
using System.Xml.Serialization;
using System.Web.Security;
using System.Collections;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using Prirador.BusinessFoundation.MetaForm;

#endregion

namespace Prirador.SharePoint.ListFormDesigner
{
	/// <summary>
	///	Represents a control class for a settings part of Prirador List Form designer.
	/// </summary>
	[CLSCompliant(false)]
	public class VFDSettingsControl : UserControl
	{
        protected System.Web.UI.WebControls.DataGrid dgListForms;
        protected System.Web.UI.WebControls.HyperLink lbNewForm;
        protected System.Web.UI.WebControls.Label lbMessage;
        protected System.Web.UI.HtmlControls.HtmlTable tbSettings;
        protected System.Web.UI.WebControls.Panel pnPermissionsControls;
        protected System.Web.UI.WebControls.CheckBoxList cblAllowedGroups;
        protected Microsoft.SharePoint.WebControls.PeopleEditor peAllowedUsers;
        protected System.Web.UI.WebControls.Button btnSave;

        /// <summary>
        /// Separates values in both the stored group string and the stored user string.
        /// btnSave_Click joins with it and GetGroups and IsUserHaveAccess split on it, so all of
        /// them must use the same value. Old allowed users kept in ViewState are joined with ";"
        /// instead.
        /// </summary>
        private string _delimiter = "^#$#^";

        /// <summary>
        /// Returns "" rather than null when the request has no ListId. In OnLoad, new Guid("") then
        /// throws, which is caught there and shown as an error.
        /// </summary>
        public string ListId
        {
            get
            {
                if(!string.IsNullOrEmpty(Request["ListId"]))
                    return Request["ListId"];
                else
                    return "";
            }
        }

        /// <summary>
        /// Gets the web URL.
        /// </summary>
        /// <value>The web URL.</value>
        public string WebUrl
        {
            // Opens a new SPSite and SPWeb from the current context ids and disposes both, so
            // every read of this property reopens them.
            get
            {
                string returnUrl = "";

                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb curWeb = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        returnUrl = curWeb.Url;
                    }
                }

                return returnUrl;
            }
        }

        /// <summary>
        /// Holds ";"-joined user keys taken from the stored settings on the first request. They
        /// live in ViewState so that IsUserHaveAccess still sees them on postbacks, when GetGroups
        /// does not run.
        /// </summary>
        private string _oldAllowedUsers
        {
            get
            {
                if (ViewState["AllowedEntities"] != null)
                    return ViewState["AllowedEntities"].ToString();
                return string.Empty;
            }
            set
            {
                ViewState["AllowedEntities"] = value;
            }
        }

        /// <summary>
        /// Raises the <see cref="E:Init"/> event. 
        /// </summary>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
            // Handlers are attached in OnInit so that postback commands from the grid and the save
            // button reach them. The picker accepts users only, may be left empty, and allows
            // typed-in names.
            dgListForms.ItemCommand +=new DataGridCommandEventHandler(dgListForms_ItemCommand);
            peAllowedUsers.AllowEmpty = true;
            peAllowedUsers.AllowTypeIn = true;
            peAllowedUsers.SelectionSet = "User";
            peAllowedUsers.ValidatorEnabled = true;
            btnSave.Click +=new EventHandler(btnSave_Click);
        }

        /// <summary>
        /// Only resolved picker entities are kept, so unresolved typed text is dropped. An empty
        /// selection is saved as an empty string. Example: the groups Owners and Members become
        /// "Owners^#$#^Members".
        /// </summary>
        void btnSave_Click(object Sender, EventArgs e)
        {
            ArrayList usersList = peAllowedUsers.ResolvedEntities;
            string usersString = string.Empty;
            string groupsString = string.Empty;

            List<string> currentList = new List<string>();

            foreach (PickerEntity user in usersList)
            {
                if (user.IsResolved)
                    currentList.Add(user.Key);
            }

            if (currentList.Count > 0)
                usersString = string.Join(_delimiter, currentList.ToArray());

            // A new list is used so that user keys do not carry over into the groups string.
            currentList = new List<string>();

            foreach (ListItem li in cblAllowedGroups.Items)
            {
                if (li.Selected)
                    currentList.Add(li.Value);
            }

            if (currentList.Count > 0)
                groupsString = string.Join(_delimiter, currentList.ToArray());

            // Group and user strings are written together in one call; the grid and the pickers
            // are not reloaded afterwards.
            LFDListUtilities.CreateNewPermissionSettings(ListId, groupsString, usersString);
        } 

        void dgListForms_ItemCommand(object Sender, DataGridCommandEventArgs e)
        {
            if(e.CommandName == "Edit")
            {
                // CommandArgument carries the numeric item id; int.Parse throws if it is not a
                // number.
                FormDocument fd = LFDListUtilities.LoadFormFromList(int.Parse(e.CommandArgument.ToString()));

                if(fd != null)
                    fd.Id = int.Parse(e.CommandArgument.ToString());

                Guid uid = Guid.NewGuid();
                string key = uid.ToString("N");
                // The loaded document, which may be null, is stored in Session under a fresh
                // 32-hex-digit key. That key is passed to the edit popup as uid, so the popup
                // takes the document from the session rather than from the query string.
                Session[key] = fd;
                            
                string script = "OpenPopUp('" + WebUrl + "/_layouts/Prirador.SharePoint.ListFormDesigner/FormDocumentEdit.aspx?ListId=" + HttpUtility.UrlEncode(ListId) + "&uid=" + key + "', 800, 600);";

                // A new Guid is used as the script key so that each registration stays distinct.
                this.Page.ClientScript.RegisterStartupScript(this.GetType(), Guid.NewGuid().ToString(), script, true);
            }

            if(e.CommandName == "Delete")
            {
                LFDListUtilities.DeleteRecordFromListById(int.Parse(e.CommandArgument.ToString()));
                // The grid is rebound after the delete so the removed row disappears on the same
                // response.
                BindGrid();
            }

            if (e.CommandName == "Design")
            {
                // For Design, the raw CommandArgument is URL-encoded and passed as the ID
                // parameter instead of being parsed.
                string script = "OpenPopUp('" + WebUrl + "/_layouts/Prirador.SharePoint.ListFormDesigner/CustomizeObjectView2.aspx?ListId=" + HttpUtility.UrlEncode(ListId) + "&ID=" + HttpUtility.UrlEncode(e.CommandArgument.ToString()) + "', 800, 600);";

                this.Page.ClientScript.RegisterStartupScript(this.GetType(), Guid.NewGuid().ToString(), script, true);
            }
        }

		/// <summary>
		/// Handles the <see cref="E:Load"/> event.
		/// </summary>
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		protected override void OnLoad(EventArgs e)
		{
            bool access = true;
            string message = "";

            // Groups and stored selections are loaded only on the first request. On postbacks they
            // are not reloaded, so the posted checkbox and picker values survive for btnSave_Click
            // and IsUserHaveAccess.
            if (!this.Page.IsPostBack)
            {
                GetGroups();
            }

            // The permission editing panel is visible only to site admins.
            pnPermissionsControls.Visible = false;

            if (SPContext.Current.Web.CurrentUser.IsSiteAdmin)
            {
                pnPermissionsControls.Visible = true;
                tbSettings.Visible = true;
            }

            // The check reads the checkbox and picker state, so it has to run after GetGroups.
            // Returning here skips base.OnLoad.
            if(!IsUserHaveAccess())
            {
                lbMessage.Text = "You are not allowed to manage these settings.";
                lbMessage.Visible = true;
                tbSettings.Visible = false;
                return;
            }

            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                {
                    SPList list = null;

                    try
                    {
                        // new Guid(ListId) throws for an empty or malformed id, and the indexer
                        // throws for an unknown list; both end up in the catch block as an error
                        // message.
                        list = web.Lists[new Guid(ListId)];

                        if (list.BaseTemplate == SPListTemplateType.DocumentLibrary)
                        {
                            access = false;
                            message = "Document Library lists are not supported in current version.";
                        }
                    }
                    catch (Exception ex)
                    {
                        access = false;
                        // The full exception text is placed in the label, and the settings table
                        // is hidden below.
                        message = "Error has occured during the request. Exceptions details:<br/>" + ex.ToString();
                    }
                }
            }

            if(!access)
            {
                lbMessage.Visible = true;
                lbMessage.Text = message;
                tbSettings.Visible = false;
                return;
            }

            // The grid is bound only on the first request; on postbacks it relies on ViewState,
            // except after Delete, which rebinds it.
            if(!IsPostBack)
            {
                BindGrid();
            }

            // The new-form link opens the same edit page without a uid, unlike the Edit command.
            lbNewForm.Attributes.Add("onclick", "javascript:OpenPopUp('" + WebUrl + "/_layouts/Prirador.SharePoint.ListFormDesigner/FormDocumentEdit.aspx?ListId=" + HttpUtility.UrlEncode(ListId) + "', 800, 600)");

            // base.OnLoad runs only when every check has passed, and it runs last.
            base.OnLoad(e);
		}

        /// <summary>
        /// Site admins always pass. Otherwise the method compares the current user with the
        /// selected groups, the resolved picker users and _oldAllowedUsers. If all three are empty
        /// it returns false, so until restrictions are saved only admins get in. Group membership
        /// is compared by group name and users by login name.
        /// </summary>
        private bool IsUserHaveAccess()
        {
            bool access = false;

            if (SPContext.Current.Web.CurrentUser.IsSiteAdmin)
                return true;

            List<string> listString = new List<string>();
            SPUser user = SPContext.Current.Web.CurrentUser;

            foreach (ListItem li in cblAllowedGroups.Items)
            {
                if (li.Selected)
                    listString.Add(li.Value);
            }

            string groupsString = string.Empty;
            string usersString = string.Empty;

            // Selected groups.
            if (listString.Count > 0)
                groupsString = string.Join(_delimiter, listString.ToArray());

            // Select user.
            ArrayList usersList = peAllowedUsers.ResolvedEntities;
            listString = new List<string>();
            foreach (PickerEntity user2 in usersList)
            {
                if (user2.IsResolved)
                    listString.Add(user2.Key);
            }

            if (listString.Count > 0)
                usersString = string.Join(_delimiter, listString.ToArray());

            // There are no restrictions.
            if (string.IsNullOrEmpty(groupsString) && string.IsNullOrEmpty(usersString) && string.IsNullOrEmpty(_oldAllowedUsers))
                return false;

            if (user.IsSiteAdmin)
                return true;

            bool checkByGroups = true;
            bool checkByUsers = true;

            if (!string.IsNullOrEmpty(groupsString))
            {
                checkByGroups = false;
                // The user passes the group check by belonging to any listed group.
                string[] groupsArray = groupsString.Split(new string[] { _delimiter }, StringSplitOptions.RemoveEmptyEntries);

                foreach (SPGroup group in user.Groups)
                {
                    if (groupsArray.Contains(group.Name))
                    {
                        checkByGroups = true;
                        break;
                    }
                }
            }
            else if(!string.IsNullOrEmpty(usersString) || !string.IsNullOrEmpty(_oldAllowedUsers))
            {
                checkByGroups = false;
            }

            // The user check passes if the login name appears among the picker keys or among the
            // old users from ViewState.
            if(!string.IsNullOrEmpty(usersString) || !string.IsNullOrEmpty(_oldAllowedUsers))
            {
                checkByUsers = false;
                if (!string.IsNullOrEmpty(usersString))
                {
                    string[] usersArray = usersString.Split(new string[] { _delimiter }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string _u in usersArray)
                    {
                        if (_u == user.LoginName)
                        {
                            checkByUsers = true;
                            break;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(_oldAllowedUsers) && !checkByUsers)
                {
                    // Old users are split on ";", which matches how GetGroups joins them.
                    string[] usersArray = _oldAllowedUsers.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string _u in usersArray)
                    {
                        if (_u == user.LoginName)
                        {
                            checkByUsers = true;
                            break;
                        }
                    }
                }
            }
            else if(!string.IsNullOrEmpty(groupsString))
            {
                checkByUsers = false;
            }

            // This is equivalent to checkByGroups || checkByUsers. Example: with groups set to
            // Owners and the user's login in the picker, a user who is only in Members gets false
            // for groups and true for users, so access is granted.
            access = checkByGroups && checkByUsers ? true : checkByGroups || checkByUsers;

            return access;
        }

        private void BindGrid()
        {
            // Reloads the configuration rows for the current ListId string on every call.
            dgListForms.DataSource = LFDListUtilities.GetConfigItemsForList(ListId);
            dgListForms.DataBind();
        }

        private void GetGroups()
        {
            // The list is cleared first so that repeated calls do not duplicate groups. Both text
            // and value are the group name, which matches the name-based membership check.
            cblAllowedGroups.Items.Clear();

            SPGroupCollection groups = SPContext.Current.Web.Groups;

            foreach (SPGroup group in groups)
            {
                cblAllowedGroups.Items.Add(new ListItem(group.Name, group.Name));
            }

            // Get Users
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPListItem collListItem = LFDListUtilities.GetPermissionsConfigItemForList(ListId);

                if(collListItem != null)
                {
                    if (collListItem["VAllowedUsers"] != null && collListItem["VAllowedUsers"].ToString().Length > 0)
                    {
                        string[] usersArray = collListItem["VAllowedUsers"].ToString().Split(new string[] { _delimiter }, StringSplitOptions.RemoveEmptyEntries);
                        ArrayList ea = new ArrayList();

                        foreach (string uu in usersArray)
                        {
                            PickerEntity pe = new PickerEntity();
                            pe.Key = uu;
                            // ValidateEntity resolves the stored key into a picker entity, and the
                            // resolved entity replaces the bare one.
                            pe = peAllowedUsers.ValidateEntity(pe);
                            ea.Add(pe);

                            // Each += reads and writes ViewState through the property and builds a
                            // ";"-joined string.
                            if (string.IsNullOrEmpty(_oldAllowedUsers))
                                _oldAllowedUsers += uu;
                            else
                                _oldAllowedUsers +=  ";" + uu;
                        }

                        if(ea.Count > 0)
                            peAllowedUsers.UpdateEntities(ea);
                    }

                    if (collListItem["VAllowedGroups"] != null && collListItem["VAllowedGroups"].ToString().Length > 0)
                    {
                        string[] groupsArr = collListItem["VAllowedGroups"].ToString().Split(new string[] { _delimiter }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string gg in groupsArr)
                        {
                            // Stored groups that no longer exist in the site are skipped silently.
                            ListItem li = cblAllowedGroups.Items.FindByValue(gg);

                            if (li != null)
                                li.Selected = true;
                        }
                    }
                }
            });
        }
    }

    /// <summary>
    /// Represents layout page for administrating Prirador form settings.
    /// </summary>
    [CLSCompliant(false)]
    public class VFDSettingsPage : LayoutsPageBase
    {
        protected System.Web.UI.WebControls.HyperLink hlListSettings;

        /// <summary>
        /// Returns Guid.Empty when ListId is missing; a malformed value makes the Guid constructor
        /// throw.
        /// </summary>
        private Guid ListId
        {
            get
            {
                if (Request["ListId"] != null)
                    return new Guid(Request["ListId"]);
                return Guid.Empty;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // With a list id, the link goes to that list's listedit.aspx page; otherwise it goes
            // to the current web's home URL.
            if (ListId != Guid.Empty)
            {
                {
                    hlListSettings.Text = "List settings";
                    hlListSettings.NavigateUrl = SPContext.Current.Web.Url + "/_layouts/listedit.aspx?List=" + ListId.ToString();
                }
            }
            else
            {
                hlListSettings.Text = "Return to home site";
                hlListSettings.NavigateUrl = SPContext.Current.Web.Url;
            }

            base.OnLoad(e);
        }
    }
}
