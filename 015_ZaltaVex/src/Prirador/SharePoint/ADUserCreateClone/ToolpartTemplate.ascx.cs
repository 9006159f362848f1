/*
 * Shows a settings panel for a web part, where an editor sets the directory connection, allowed
 * and offered groups, password flags, users to clone from and fieldset options. Stored settings
 * come in through LocalProperties. On the first load, BindToolpart fills the lists from the site
 * groups and from LDAP searches run under elevated privileges, marks the saved choices, then sets
 * IsBound in view state so later postbacks keep what the browser posted. Reading Properties builds
 * a new string dictionary from the current control values: multi-select lists are joined with
 * semicolons and the cloning users become JSON. Captions are localized in OnPreRender on every
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using Microsoft.SharePoint;
using System.DirectoryServices;
using System.Web.Script.Serialization;
using System.Reflection;
using System.Web;

namespace Prirador.SharePoint.ADUserCreateClone
{
    /// <summary>
    /// Keeps no settings of its own beyond IsBound: values come in through LocalProperties and go
    /// out through Properties.
    /// </summary>
    public class ToolpartTemplate : UserControl
    {
        protected Literal ltADConnectionLegend;
        protected Literal ltDomainName;
        protected TextBox tbDomainName;
        protected Literal ltUserName;
        protected TextBox tbUserName;
        protected Literal ltPassword;
        protected TextBox tbPassword;
        protected Literal ltAllowedUserGroups;
        protected CheckBoxList cblAllowedUserGroups;
        protected Literal ltUserPasswordSettingsTitle;
        protected CheckBox cbEnableUserAutomatically;
        protected CheckBox cbRequirePasswordChangeOnNextLogon;
        protected CheckBox cbPasswordNeverExpires;
        protected Literal ltCloningSectionTitle;
        protected CheckBox cbAllowUserClone;
        /// <summary>
        /// Item text is a user's display name and item value the login, as filled by
        /// FillUsersListFromAD.
        /// </summary>
        protected ListBox lbUsersForCloning;
        protected Literal ltSelectUsersForCloning;
        protected Literal ltADFieldsForCloning;
        /// <summary>
        /// A TextBox, not a list: its trimmed text is stored as it is under ADFieldsForCloning.
        /// </summary>
        protected TextBox lbADFieldsForCloning;
        protected Literal ltLocalization;
        protected DropDownList ddlLocalization;
        protected Literal ltADUserGroupsTitle;
        protected CheckBox cbAllowAddToADUserGroups;
        protected Literal ltAvailableADUserGroups;
        protected CheckBoxList cblAvailableADUserGroups;
        protected Literal ltSPUserGroupsTitle;
        protected CheckBox cbAllowAddToSPGroup;
        protected Literal ltAvailableSPGroups;
        protected CheckBoxList cblAvailableSPGroups;
        protected Literal ltPriradorIntegration;
        protected CheckBox cbEditAfterCreate;
        protected Literal ltFieldsetName;
        protected DropDownList ddlFieldsets;
        protected CheckBox cbSendEmailAfterCreating;
        protected Literal ltEmailText;
        protected TextBox tbEmailText;
        protected Literal ltADSecurityGroupsTitle;
        protected CheckBox cbAllowAddUsersToSecurityGroups;
        protected Literal ltAvailableSecurityGroups;
        protected CheckBoxList cblAvailableSecurityGroups;

        /// <summary>
        /// All the 'Property' settings for the web part
        /// </summary>
        public IDictionary<string, object> LocalProperties;
        /// <summary>
        /// Every read calls GetSettingsFromToolpart, so each access returns a new dictionary built
        /// from the controls at that moment, and editing it does not change the controls.
        /// </summary>
        public IDictionary<string, object> Properties
        {
            get { return GetSettingsFromToolpart(); }
        }

        /// <summary>
        /// Kept in view state so it survives postbacks; a missing entry counts as false, so a fresh
        /// page triggers BindToolpart again.
        /// </summary>
        public bool IsBound
        {
            get { return ViewState["IsBound"] != null && (bool)ViewState["IsBound"]; }
            set { ViewState["IsBound"] = value; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Bound on every request, before view state and posted data are applied, so both the
            // posted selection and the later SelectDropDownValue call can find their item.
            ddlLocalization.DataSource = Localization.GetResourceList();
            ddlLocalization.DataBind();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Only captions are set here, after event handling; values and selections are not
            // touched.
            LocalizeWebPart();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Binds only on the first load; on later postbacks the controls keep what the user
            // posted, and binding again would overwrite those edits with the stored values.
            if (!IsBound)
            {
                BindToolpart();
            }
        }

        #region Localization

        private void LocalizeWebPart()
        {
            // Each caption is looked up by resource key through Localization.
            ltADConnectionLegend.Text = Localization.GetLocalizedString("ADConnectionToolpartLegendTitle");
            ltDomainName.Text = Localization.GetLocalizedString("ADConnectionDomainName");
            ltUserName.Text = Localization.GetLocalizedString("ADConnectionUserName");
            ltPassword.Text = Localization.GetLocalizedString("ADConnectionPassword");

            ltAllowedUserGroups.Text = Localization.GetLocalizedString("AllowedUserGroups");

            ltUserPasswordSettingsTitle.Text = Localization.GetLocalizedString("UserPasswordSettingsTitle");
            cbEnableUserAutomatically.Text = Localization.GetLocalizedString("EnableUserAccount");
            cbRequirePasswordChangeOnNextLogon.Text = Localization.GetLocalizedString("RequirePasswordChangeOnNextLogOn");
            cbPasswordNeverExpires.Text = Localization.GetLocalizedString("PasswordNeverExpires");

            ltCloningSectionTitle.Text = Localization.GetLocalizedString("CloningSectionTitle");
            cbAllowUserClone.Text = Localization.GetLocalizedString("AllowUserClone");
            ltSelectUsersForCloning.Text = Localization.GetLocalizedString("SelectUsersForCloning");

            ltADFieldsForCloning.Text = Localization.GetLocalizedString("ADFieldsForCloning");

            ltADUserGroupsTitle.Text = Localization.GetLocalizedString("ADUserGroupSettingsTitle");
            cbAllowAddToADUserGroups.Text = Localization.GetLocalizedString("AllowAddToADUserGroups");
            ltAvailableADUserGroups.Text = Localization.GetLocalizedString("AvailableADUserGroups");

            ltSPUserGroupsTitle.Text = Localization.GetLocalizedString("SPUserGroupsTitle");
            cbAllowAddToSPGroup.Text = Localization.GetLocalizedString("AllowAddToSPGroup");
            ltAvailableSPGroups.Text = Localization.GetLocalizedString("AvailableSPGroups");

            ltPriradorIntegration.Text = Localization.GetLocalizedString("ADServiceIntegrationTitle");
            cbEditAfterCreate.Text = Localization.GetLocalizedString("EditUserAfterCreate");
            ltFieldsetName.Text = Localization.GetLocalizedString("AvailableFieldsets");
            ltEmailText.Text = Localization.GetLocalizedString("EmailText");
            cbSendEmailAfterCreating.Text = Localization.GetLocalizedString("SendEmailAfterCreating");


            ltADSecurityGroupsTitle.Text = Localization.GetLocalizedString("SecurityGroupsSettings");
            cbAllowAddUsersToSecurityGroups.Text = Localization.GetLocalizedString("AllowAddingToUserGroups");
            ltAvailableSecurityGroups.Text = Localization.GetLocalizedString("AvailableADSecurityGroups");

            ltLocalization.Text = Localization.GetLocalizedString("Localization");
        }

        #endregion Localization


        #region Toolpart methods

        #region Handling Toolpart logic

        /// <summary>
        /// Reads all properties from ToolPart and maps them into a Dictionary
        /// </summary>
        /// <returns>Dictionary whis all the properties of ToolPart</returns>
        private IDictionary<string, object> GetSettingsFromToolpart()
        {
            // Every value is a string: text is trimmed, lists become the semicolon-joined values
            // of the selected items, and checkboxes become true or false text. For example,
            // selecting Sales and HR in cblAvailableADUserGroups gives AvailableADUserGroups =
            // "Sales;HR", and selecting none gives an empty string.
            IDictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("DomainName", tbDomainName.Text.Trim());
            dic.Add("UserName", tbUserName.Text.Trim());
            string password = tbPassword.Text.Trim();
            // An empty password box falls back to the stored value, so saving without retyping
            // keeps the previous password; a box holding only spaces also counts as empty after
            // Trim.
            if (string.IsNullOrEmpty(password))
                password = GetValueFromLocalDictionary("Password");
            dic.Add("Password", password);
            dic.Add("Localization", ddlLocalization.SelectedValue);
            
            if (cblAvailableADUserGroups.Items != null)
            {
                List<string> selectedADUserGroups = new List<string>();
                foreach (ListItem li in cblAvailableADUserGroups.Items)
                {
                    if (li.Selected)
                        selectedADUserGroups.Add(li.Value);
                }
                dic.Add("AvailableADUserGroups", string.Join(";", selectedADUserGroups.ToArray()));
            }
            else
            {
                dic.Add("AvailableADUserGroups", "");
            }

            if (cblAllowedUserGroups.Items != null)
            {
                List<string> selectedAllowedUserGroups = new List<string>();
                foreach (ListItem li in cblAllowedUserGroups.Items)
                {
                    if (li.Selected)
                        selectedAllowedUserGroups.Add(li.Value);
                }
                dic.Add("AllowedSPUserGroups", string.Join(";", selectedAllowedUserGroups.ToArray()));
            }
            else
            {
                dic.Add("AllowedSPUserGroups", "");
            }
            

            if (cblAvailableSPGroups.Items != null)
            {
                List<string> selectedAvailableSPGroups = new List<string>();
                foreach (ListItem li in cblAvailableSPGroups.Items)
                {
                    if (li.Selected)
                        selectedAvailableSPGroups.Add(li.Value);
                }
                dic.Add("AvailableSPUserGroups", string.Join(";", selectedAvailableSPGroups.ToArray()));
            }
            else
            {
                dic.Add("AvailableSPUserGroups", "");
            }

            // Lower-cased, so the stored text is "true" or "false"; BindToolpart reads it back
            // with bool.Parse, which ignores case.
            dic.Add("EnableUserAccount", cbEnableUserAutomatically.Checked.ToString().ToLower());
            dic.Add("PasswordChangeOnNextLogon", cbRequirePasswordChangeOnNextLogon.Checked.ToString().ToLower());
            dic.Add("PasswordNeverExpires", cbPasswordNeverExpires.Checked.ToString().ToLower());

            dic.Add("AllowCloneUsers", cbAllowUserClone.Checked.ToString().ToLower());
            dic.Add("AllowAddUserToADGroups", cbAllowAddToADUserGroups.Checked.ToString().ToLower());
            dic.Add("AllowAddUserToSPGroups", cbAllowAddToSPGroup.Checked.ToString().ToLower());

            if (lbUsersForCloning.Items != null && lbUsersForCloning.Items.Count > 0)
            {
                // Keyed by login (the item value), with the display name as the value; a login
                // already present is skipped, so Add never throws on a repeat. For example,
                // selecting user1 shown as "User One" stores {"user1":"User One"}, items with none
                // selected store {}, and an empty list stores an empty string.
                Dictionary<string, string> l = new Dictionary<string, string>();
                foreach (ListItem li in lbUsersForCloning.Items)
                {
                    if (li.Selected && !l.ContainsKey(li.Value))
                        l.Add(li.Value, li.Text);
                }
                
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                dic.Add("UsersForCloning", serializer.Serialize(l));
            }
            else
            {
                dic.Add("UsersForCloning", "");
            }

            dic.Add("ADFieldsForCloning", lbADFieldsForCloning.Text.Trim());

            // This flag and SendEmailAfterCreating keep ToString's "True"/"False" capitals, unlike
            // the lower-cased flags; bool.Parse accepts both forms.
            dic.Add("EditUserAfterCreate", cbEditAfterCreate.Checked.ToString());
            // The placeholder item has value -1, which is stored as it is; only an empty selection
            // stores an empty string.
            if (ddlFieldsets.Items != null && !string.IsNullOrEmpty(ddlFieldsets.SelectedValue))
            {
                dic.Add("CurrentFieldset", ddlFieldsets.SelectedValue);
            }
            else
            {
                dic.Add("CurrentFieldset", string.Empty);
            }

            dic.Add("SendEmailAfterCreating", cbSendEmailAfterCreating.Checked.ToString());
            dic.Add("EmailText", tbEmailText.Text.Trim());

            dic.Add("AllowAddUserToSecurityGroup", cbAllowAddUsersToSecurityGroups.Checked.ToString().ToLower());
            // When this list has no items, the AvailableSecurityGroups key is not added at all, so
            // readers must treat a missing key like an empty one, as GetValueFromLocalDictionary
            // does.
            if (cblAvailableSecurityGroups.Items != null && cblAvailableSecurityGroups.Items.Count > 0)
            {
                List<string> selectedSecurityGroups = new List<string>();
                foreach (ListItem li in cblAvailableSecurityGroups.Items)
                {
                    if (li.Selected)
                        selectedSecurityGroups.Add(li.Value);
                }
                dic.Add("AvailableSecurityGroups", string.Join(";", selectedSecurityGroups.ToArray()));
            }

            return dic;
        }

        /// <summary>
        /// reads the Dictionary and returns value associated with 
        /// provided key or empty string (if key is not found)
        /// </summary>
        /// <param name="key">the key</param>
        /// <returns>value associated with key or String.Empty</returns>
        private string GetValueFromLocalDictionary(string key)
        {
            // Returns empty for a null dictionary or an absent key. A stored null comes back as
            // null, not empty, and the cast throws InvalidCastException if a stored value is not a
            // string.
            if (LocalProperties != null && LocalProperties.ContainsKey(key))
            {
                return (string)LocalProperties[key];
            }
            return string.Empty;
        }

        /// <summary>
        /// Populates the fields with the data read from the Dictionary
        /// </summary>
        public void BindToolpart()
        {
            #region Handling EB AD Connection parameters
            // An empty stored value leaves the control as it is, so settings never saved keep
            // their markup defaults.
            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("DomainName")))
                this.tbDomainName.Text = GetValueFromLocalDictionary("DomainName");

            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("UserName")))
                this.tbUserName.Text = GetValueFromLocalDictionary("UserName");


            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("Localization")))
            {
                // Picks the saved entry in the list bound during OnInit.
                Localization.SelectDropDownValue(this.ddlLocalization, GetValueFromLocalDictionary("Localization"));
            }
            #endregion

            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("EmailText")))
                this.tbEmailText.Text = GetValueFromLocalDictionary("EmailText");

            // Both lists are rebuilt from the root web's site groups, with the group name as both
            // text and value, so saved selections match by name and a renamed group loses its
            // selection.
            cblAllowedUserGroups.Items.Clear();
            cblAvailableSPGroups.Items.Clear();
            SPGroupCollection spGroups = SPContext.Current.Site.RootWeb.SiteGroups;
            foreach (SPGroup spGroup in spGroups)
            {
                cblAllowedUserGroups.Items.Add(new ListItem(spGroup.Name, spGroup.Name));
                cblAvailableSPGroups.Items.Add(new ListItem(spGroup.Name, spGroup.Name));
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            #region Handling EB User Groups Settings
            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("AllowedSPUserGroups")))
            {
                // The saved value is split on ';' with empty parts dropped; a name with no
                // matching item, such as a group deleted since saving, is ignored.
                string[] allowedSPUserGroups = GetValueFromLocalDictionary("AllowedSPUserGroups").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string allowedSPUserGroup in allowedSPUserGroups)
                {
                    if (this.cblAllowedUserGroups.Items.FindByValue(allowedSPUserGroup) != null)
                        this.cblAllowedUserGroups.Items.FindByValue(allowedSPUserGroup).Selected = true;
                }
            }

            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("AvailableSPUserGroups")))
            {
                string[] availableSPUserGroups = GetValueFromLocalDictionary("AvailableSPUserGroups").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string availableSPUserGroup in availableSPUserGroups)
                {
                    if (this.cblAvailableSPGroups.Items.FindByValue(availableSPUserGroup) != null)
                        this.cblAvailableSPGroups.Items.FindByValue(availableSPUserGroup).Selected = true;
                }
            }

            // Must run before the saved OUs are marked below, since FindByValue only finds items
            // that already exist. The search uses the stored domain, user and password, not the
            // text boxes, so new connection details take effect only after they are saved and the
            // panel is bound again.
            SPSecurity.RunWithElevatedPrivileges(FillADGroupsListFromAD);

            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("AvailableADUserGroups")))
            {
                string[] availableADUserGroups = GetValueFromLocalDictionary("AvailableADUserGroups").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string availableADUserGroup in availableADUserGroups)
                {
                    if (this.cblAvailableADUserGroups.Items.FindByValue(availableADUserGroup) != null)
                        this.cblAvailableADUserGroups.Items.FindByValue(availableADUserGroup).Selected = true;
                }
            }

            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("ADFieldsForCloning")))
            {
                // Plain text, copied back without parsing.
                this.lbADFieldsForCloning.Text = GetValueFromLocalDictionary("ADFieldsForCloning");
            }

            #endregion


            #region Handling AD User Groups settings
            // Fills the security group list before the saved selections are applied to it, for the
            // same ordering reason as the OU list.
            SPSecurity.RunWithElevatedPrivileges(FillSecurityGroupsListFromAD);

            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("AvailableSecurityGroups")))
            {
                string[] availableSecurityGroups = GetValueFromLocalDictionary("AvailableSecurityGroups").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string availableSecurityGroup in availableSecurityGroups)
                {
                    if (this.cblAvailableSecurityGroups.Items.FindByValue(availableSecurityGroup) != null)
                        this.cblAvailableSecurityGroups.Items.FindByValue(availableSecurityGroup).Selected = true;
                }
            }
            #endregion

            // The user list must exist before the saved logins can be selected in it.
            SPSecurity.RunWithElevatedPrivileges(FillUsersListFromAD);

            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("UsersForCloning")))
            {
                string m_UsersForCloning = GetValueFromLocalDictionary("UsersForCloning");
                // The value "[]" is skipped; any other value is deserialized as a JSON object of
                // login to display name, as written by GetSettingsFromToolpart, and only its keys
                // are used. Malformed JSON makes Deserialize throw.
                if (m_UsersForCloning != "[]")
                {
                    Dictionary<string, string> UsersForCloning = serializer.Deserialize<Dictionary<string, string>>(m_UsersForCloning);
                    if (UsersForCloning != null && UsersForCloning.Count > 0)
                    {
                        foreach (string userLogin in UsersForCloning.Keys)
                        {
                            if (this.lbUsersForCloning.Items.FindByValue(userLogin) != null)
                                this.lbUsersForCloning.Items.FindByValue(userLogin).Selected = true;
                        }
                    }
                }
            }

            #region Handling Available options for EB User Properties
            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("EnableUserAccount")))
                this.cbEnableUserAutomatically.Checked = bool.Parse(GetValueFromLocalDictionary("EnableUserAccount"));

            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("PasswordChangeOnNextLogon")))
                this.cbRequirePasswordChangeOnNextLogon.Checked = bool.Parse(GetValueFromLocalDictionary("PasswordChangeOnNextLogon"));

            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("PasswordNeverExpires")))
                this.cbPasswordNeverExpires.Checked = bool.Parse(GetValueFromLocalDictionary("PasswordNeverExpires"));

            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("AllowCloneUsers")))
                this.cbAllowUserClone.Checked = bool.Parse(GetValueFromLocalDictionary("AllowCloneUsers"));

            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("AllowAddUserToADGroups")))
                this.cbAllowAddToADUserGroups.Checked = bool.Parse(GetValueFromLocalDictionary("AllowAddUserToADGroups"));

            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("AllowAddUserToSPGroups")))
                this.cbAllowAddToSPGroup.Checked = bool.Parse(GetValueFromLocalDictionary("AllowAddUserToSPGroups"));
            
            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("SendEmailAfterCreating")))
                this.cbSendEmailAfterCreating.Checked = bool.Parse(GetValueFromLocalDictionary("SendEmailAfterCreating"));

            if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("AllowAddUserToSecurityGroup")))
                this.cbAllowAddUsersToSecurityGroups.Checked = bool.Parse(GetValueFromLocalDictionary("AllowAddUserToSecurityGroup"));
            #endregion

            #region Handling Fieldsets value
            // Fieldset options are offered only while the feature with this ID is activated.
            if (Localization.IsFeatureActivated(new Guid("E99D3F32-E468-4127-B281-A4A10646FA5F")))
            {
                Assembly vADConfigAssembly = null;
                // The chained assignment enables both the checkbox and the dropdown.
                this.cbEditAfterCreate.Enabled = this.ddlFieldsets.Enabled = true;

                if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("EditUserAfterCreate")))
                    this.cbEditAfterCreate.Checked = bool.Parse(GetValueFromLocalDictionary("EditUserAfterCreate"));

                this.ddlFieldsets.Items.Clear();
                // retrieving the list of available fieldsets
                try
                {
                    // The helper assembly is loaded by its full name, and its static
                    // GetFieldsetsList is invoked by reflection with true. The result must be a
                    // DataTable whose FieldSetUid column supplies both the text and the value of
                    // each entry; a null or empty table gives only the placeholder with value -1.
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        vADConfigAssembly = Assembly.Load("Prirador.SharePoint.ADConfigFeature, Version=15.0.0.0, Culture=neutral, PublicKeyToken=8bcefbbaee488ca4");
                        Type cchelper = vADConfigAssembly.GetType("Prirador.SharePoint.ADConfigFeature.CCHelper");
                        MethodInfo getFieldsetsList = cchelper.GetMethod("GetFieldsetsList");
                        System.Data.DataTable dt = (System.Data.DataTable)getFieldsetsList.Invoke(null, new object[] { true });
                        if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                        {
                            foreach (System.Data.DataRow dr in dt.Rows)
                            {
                                this.ddlFieldsets.Items.Add(new ListItem(dr["FieldSetUid"].ToString(), dr["FieldSetUid"].ToString()));
                            }
                        }
                        else
                        {
                            this.ddlFieldsets.Items.Add(new ListItem(Localization.GetLocalizedString("FieldsetNotAvailable"), "-1"));
                        }
                    });
                }
                catch (Exception loadAssemblyEx)
                {
                    // A failure to load or invoke is logged and the placeholder is added, so the
                    // panel still renders; items added before the failure stay in the list.
                    this.ddlFieldsets.Items.Add(new ListItem(Localization.GetLocalizedString("FieldsetNotAvailable"), "-1"));
                    ErrorLog.LogError(loadAssemblyEx.ToString());
                }

                if (!string.IsNullOrEmpty(GetValueFromLocalDictionary("CurrentFieldset")))
                    if (ddlFieldsets.Items != null && ddlFieldsets.Items.FindByValue(GetValueFromLocalDictionary("CurrentFieldset")) != null)
                    {
                        ddlFieldsets.Items.FindByValue(GetValueFromLocalDictionary("CurrentFieldset")).Selected = true;
                    }
            }
            else
            {
                // The chained assignment both unchecks and disables the checkbox, so while the
                // feature is inactive, the next save stores EditUserAfterCreate as False whatever
                // was saved before.
                this.cbEditAfterCreate.Checked = this.cbEditAfterCreate.Enabled = false;
                this.ddlFieldsets.Items.Clear();
                this.ddlFieldsets.Items.Add(new ListItem(Localization.GetLocalizedString("FieldsetNotAvailable"), "-1"));
                this.ddlFieldsets.Enabled = false;
            }
            #endregion

            // Set last, so a failure anywhere above leaves IsBound false and the next load binds
            // again.
            IsBound = true;

        }

        /// <summary>
        /// Fills the list of organizational units read from AD
        /// </summary>
        private void FillADGroupsListFromAD()
        {
            // Matches every organizational unit the stored account can read.
            string filter = "(&(objectClass=organizationalUnit))";
            DirectorySearcher userGroups = CreateSearcher(GetValueFromLocalDictionary("DomainName"), GetValueFromLocalDictionary("UserName"), GetValueFromLocalDictionary("Password"), filter);
            // A null searcher means the bind or probe failed; the list is then left as it was.
            if (userGroups != null)
            {
                this.cblAvailableADUserGroups.Items.Clear();
                foreach (SearchResult result in userGroups.FindAll())
                {
                    DirectoryEntry ent = result.GetDirectoryEntry();
                    string userGroup = string.Empty;

                    // Each result gives a backslash path of nested OU names; empty paths and paths
                    // already listed are skipped.
                    GetOUPath(ent, ref userGroup);
                    if (!string.IsNullOrEmpty(userGroup) && this.cblAvailableADUserGroups.Items.FindByValue(userGroup) == null)
                    {
                        this.cblAvailableADUserGroups.Items.Add(new ListItem(userGroup, userGroup));
                    }

                }
            }
        }

        private void GetOUPath(DirectoryEntry entry, ref string path)
        {
            // Prepends this entry's ou value and climbs while the parent is also an OU; the last
            // entry is added in the else branch, so the topmost OU is included. For example, OU
            // Staff inside OU Sales inside the domain gives "Staff", then "Sales\Staff". Every
            // entry on the chain must have an ou value, or ToString throws.
            if (entry.Parent != null && entry.Parent.SchemaClassName == "organizationalUnit")
            {
                path = path.Insert(0, entry.Properties["ou"].Value.ToString() + (path.Length > 0 ? "\\" : ""));
                GetOUPath(entry.Parent, ref path);
            }
            else
            {
                path = path.Insert(0, entry.Properties["ou"].Value.ToString() + (path.Length > 0 ? "\\" : ""));
            }
        }

        private void GetGroupPath(DirectoryEntry entry, ref string path)
        {
            // Same walk as GetOUPath, but using the name property and climbing only while the
            // parent is a group. When the parent is any other class, the result is the entry's own
            // name alone, e.g. "Admins".
            if (entry.Parent != null && entry.Parent.SchemaClassName == "group")
            {
                path = path.Insert(0, entry.Properties["name"].Value.ToString() + (path.Length > 0 ? "\\" : ""));
                GetGroupPath(entry.Parent, ref path);
            }
            else
            {
                path = path.Insert(0, entry.Properties["name"].Value.ToString() + (path.Length > 0 ? "\\" : ""));
            }
        }

        /// <summary>
        /// Fills the list of security groups read from AD
        /// </summary>
        private void FillSecurityGroupsListFromAD()
        {
            // Matches every object of class group, read with the stored account.
            string filter = "(&(objectClass=group))";
            DirectorySearcher usersSecurityGroups = CreateSearcher(GetValueFromLocalDictionary("DomainName"), GetValueFromLocalDictionary("UserName"), GetValueFromLocalDictionary("Password"), filter);
            if (usersSecurityGroups != null)
            {
                this.cblAvailableSecurityGroups.Items.Clear();
                foreach (SearchResult result in usersSecurityGroups.FindAll())
                {
                    DirectoryEntry ent = result.GetDirectoryEntry();
                    string groupName = string.Empty;

                    // Builds the name path for the group; empty names and names already listed are
                    // skipped.
                    GetGroupPath(ent, ref groupName);
                    if (!string.IsNullOrEmpty(groupName) && this.cblAvailableSecurityGroups.Items.FindByValue(groupName) == null)
                    {
                        this.cblAvailableSecurityGroups.Items.Add(new ListItem(groupName, groupName));
                    }

                }
            }
        }

        private void FillUsersListFromAD()
        {
            // Requires both person category and user class, which leaves out computer accounts
            // that also carry objectClass user.
            string filter = "(&(objectCategory=Person)(objectClass=user))";
            DirectorySearcher usersForCloning = CreateSearcher(GetValueFromLocalDictionary("DomainName"), GetValueFromLocalDictionary("UserName"), GetValueFromLocalDictionary("Password"), filter);

            if (usersForCloning != null)
            {
                this.lbUsersForCloning.Items.Clear();
                foreach (SearchResult result in usersForCloning.FindAll())
                {
                    DirectoryEntry entry = result.GetDirectoryEntry();
                    // Entries missing a login or a display name are skipped; no check is made for
                    // repeated items here.
                    if (entry != null && entry.Properties["sAMAccountName"].Value != null && entry.Properties["displayName"].Value != null)
                        this.lbUsersForCloning.Items.Add(new ListItem(entry.Properties["displayName"].Value.ToString(), entry.Properties["sAMAccountName"].Value.ToString()));
                }
            }
        }

        #endregion Handling Toolpart logic
        #region Additional methods

        /// <summary>
        /// Creates a searcher bound to the given domain with the given credentials and filter
        /// </summary>
        /// <param name="domainName">The name of domain to bind to</param>
        /// <returns>The searcher, or NULL if the domain can't be queried</returns>
        internal static DirectorySearcher CreateSearcher(string domainName, string userLogin, string userPassword, string filter)
        {
            DirectoryEntry ent = null;
            try
            {
                ent = new DirectoryEntry("LDAP://" + domainName, userLogin, userPassword, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                // Creating a DirectoryEntry does not contact the server; the FindOne probe forces
                // the bind and a search, so bad credentials or an unreachable domain end here and
                // return null without logging.
                try
                {
                    DirectorySearcher userSearcher = new DirectorySearcher(ent, filter);
                    userSearcher.FindOne();
                }
                catch
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Only failures outside the probe, such as in the DirectoryEntry constructor,
                // reach this log.
                ErrorLog.LogError(ex.ToString());
                return null;
            }
            // Returns a new searcher rather than the probe one. A nonzero PageSize makes FindAll
            // fetch results in pages of 1000, so directories holding more objects than the
            // server's size limit are still listed in full.
            return new DirectorySearcher(ent, filter) { PageSize = 1000 };
        }

        #endregion Additional methods

        #endregion Toolpart methods
    }
}
