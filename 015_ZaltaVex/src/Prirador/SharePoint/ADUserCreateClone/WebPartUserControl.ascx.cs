/*
 * Creates Active Directory user accounts from a SharePoint form. Depending on settings, it can
 * also copy attributes from a template user, move the account into an organizational unit, add it
 * to AD security groups and SharePoint groups, and email the new user. Every behaviour is driven
 * by string settings that GetToolpartPropertyValue reads from the Properties dictionary, and most
 * of the on/off settings go through bool.Parse. OnLoad builds the option lists once, tracked by
 * IsBound in view state, and enables the create button only for allowed users; OnPreRender then
 * fills the localized labels. The button handlers repeat the access check, validate the form and
 * do all directory and site work inside one elevated delegate, whose failures are logged, shown in
 * ltMessage and turn off a shared success flag.
 */
using System;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Utilities;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.ADUserCreateClone
{
    /// <summary>
    /// Every setting is read from Properties on demand, so it must be filled before the load and
    /// click events run. With Properties null, every setting reads as an empty string, and most
    /// sections keep their markup defaults.
    /// </summary>
    [CLSCompliant(false)]
    public class WebPartUserControl : UserControl
    {
        /// <summary>
        /// These protected fields are bound by ID to the controls declared in the user control's
        /// markup. ltMessage is the single status label that DisplayMessage drives for both red
        /// errors and green success text.
        /// </summary>
        protected Label ltMessage;
        protected Literal lbCloneComment;
        /// <summary>
        /// Item values are template account names, used as the sAMAccountName in the template
        /// search. The first item, inserted by DisplayClone, always has the value -1 and means no
        /// template is selected.
        /// </summary>
        protected DropDownList ddlUsersToClone;
        protected Literal ltAccountName;
        protected TextBox tbAccountName;
        protected Literal ltPassword;
        protected TextBox tbPassword;
        protected Literal ltConfirmPassword;
        protected TextBox tbConfirmPassword;
        protected Literal ltFirstName;
        protected TextBox tbFirstName;
        protected Literal ltLastName;
        protected TextBox tbLastName;
        protected Literal ltEmail;
        protected TextBox tbEmail;
        protected Literal ltAvailableADUserGroups;
        /// <summary>
        /// Each item value is a backslash-separated OU path such as Staff\Sales. The value -1 is
        /// the inserted "do not add" choice, which skips the OU move.
        /// </summary>
        protected RadioButtonList rblAdUserGroups;
        protected Literal ltAvailableSPUserGroups;
        /// <summary>
        /// Item text and value are both the SharePoint group name that is later looked up in
        /// SiteGroups.
        /// </summary>
        protected CheckBoxList cblSPUserGroups;
        protected Button btnCreate;
        protected Button btnCancel;
        protected Literal ltAvailableSecurityGroups;
        /// <summary>
        /// Item values are backslash-separated paths; only the last segment is used, as the AD
        /// group name, when the new account is added as a member.
        /// </summary>
        protected CheckBoxList cblAvailableSecurityGroups;
        protected HtmlGenericControl divClone;
        protected HtmlGenericControl divCreate;
        protected HtmlGenericControl divGroups;
        protected HtmlGenericControl divADGroups;
        protected HtmlGenericControl divSpGroups;
        protected HtmlGenericControl divButtons;
        protected HtmlGenericControl divSecurityGroups;

        /// <summary>
        /// Maps each setting name to its value. Keys read include DomainName, UserName and Password
        /// for every directory bind and search, plus flags such as EnableUserAccount whose values
        /// must parse as booleans.
        /// </summary>
        public IDictionary<string, object> Properties;

        #region ==============WebParts Properties===================
        /// <summary>
        /// Stored in view state, so it survives postbacks. BindControls fills the option lists only
        /// while this is false, which keeps the user's selections from being rebuilt on every load;
        /// btnCancel_Click resets it to force a rebind.
        /// </summary>
        public bool IsBound
        {
            get
            {
                // A missing entry reads as false; only the setter writes this key, always with a
                // bool.
                return ViewState["CC_IsBound"] != null && (bool)ViewState["CC_IsBound"];
            }
            set
            {
                ViewState["CC_IsBound"] = value;
            }
        }

        private bool showEditControl;
        /// <summary>
        /// A plain field, not view state, so it holds only for the current request. btnCreate_Click
        /// sets it true after a successful creation when EditUserAfterCreateEnabled holds and false
        /// after a failure; btnCancel_Click clears it.
        /// </summary>
        public bool ShowEditControl
        {
            get { return showEditControl; }
            set { showEditControl = value; }
        }

        /// <summary>
        /// True only when the feature with the given id is activated and the EditUserAfterCreate
        /// setting is present and parses as true. The emptiness test comes first, so bool.Parse
        /// never sees an empty string, but any other non-boolean text throws.
        /// </summary>
        private bool EditUserAfterCreateEnabled
        {
            get
            {
                return Localization.IsFeatureActivated(new Guid("E99D3F32-E468-4127-B281-A4A10646FA5F"))
                    && !string.IsNullOrEmpty(GetToolpartPropertyValue("EditUserAfterCreate"))
                    && bool.Parse(GetToolpartPropertyValue("EditUserAfterCreate"));
            }
        }

        /// <summary>
        /// The trimmed account name as typed: the same value written as sAMAccountName during
        /// creation and used in the success message.
        /// </summary>
        public string CreatedUserLogin
        {
            get { return tbAccountName.Text.Trim(); }
        }

        /// <summary>
        /// Returns the setting's ToString(), or an empty string when Properties is null, lacks the
        /// key or maps it to null. Callers therefore test with string.IsNullOrEmpty rather than for
        /// null.
        /// </summary>
        private string GetToolpartPropertyValue(string propertyName)
        {
            string value = string.Empty;
            if (Properties != null && Properties.ContainsKey(propertyName) && Properties[propertyName] != null)
            {
                value = Properties[propertyName].ToString();
            }
            return value;
        }

        /// <summary>
        /// Wires the create and cancel buttons. Their click handlers fire after OnLoad in the page
        /// cycle, so BindControls has already restored or built the lists they read.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            btnCancel.Click += new EventHandler(btnCancel_Click);
            btnCreate.Click += new EventHandler(btnCreate_Click);
        }

        #endregion

        #region ===========WebParts Methods=================

        /// <summary>
        /// Creates an account from a template user. It applies the same access check and form
        /// validation as btnCreate_Click, then requires a template selection. Inside the elevated
        /// delegate it creates the user, sets the password with rollback, applies the
        /// account-control flags, copies the configured attributes from the template, optionally
        /// moves the user to an OU and optionally adds it to SharePoint groups. Unlike
        /// btnCreate_Click, it sets no userPrincipalName, sets a userAccountControl bit for
        /// next-logon instead of pwdLastSet, adds no security groups and sends no email.
        /// </summary>
        private void Clone_Click(object sender, EventArgs e)
        {
            SPUser currentUser = SPContext.Current.Web.CurrentUser;
            SPGroupCollection sPGroupCollection = currentUser.Groups;
            // Access rule: the user is allowed if any of their SharePoint groups has a name in the
            // semicolon-separated AllowedSPUserGroups setting (exact, case-sensitive match), or if
            // the user is a site collection administrator. Example: with the setting "Owners;HR",
            // membership in HR allows and membership in hr does not.
            bool allowed = false;
            if (!string.IsNullOrEmpty(GetToolpartPropertyValue("AllowedSPUserGroups")))
            {
                string[] allowedUserGroups = GetToolpartPropertyValue("AllowedSPUserGroups").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (SPGroup group in sPGroupCollection)
                {
                    if (allowedUserGroups != null && allowedUserGroups.Contains(group.Name))
                    {
                        allowed = true;
                        break;
                    }
                }
            }
            if (currentUser.IsSiteAdmin)
            {
                allowed = true;
            }

            // Denied users get no message here; OnLoad has already rendered the create button
            // disabled for them.
            if (!allowed)
            {
                return;
            }

            if (!FormIsValidated())
            {
                return;
            }
            // -1 is the "not selected" item that DisplayClone inserts first; cloning without a
            // template is refused with a red message.
            if (ddlUsersToClone.SelectedValue == "-1")
            {
                DisplayMessage(true, System.Drawing.Color.Red, Localization.GetLocalizedString("SelectUserForCloning"));
                return;
            }
            // Captured by the delegate, so its outcome is visible after RunWithElevatedPrivileges
            // returns; only the catch at the end of the delegate clears it.
            bool result = true;
            // All directory and SharePoint work runs in this delegate. SharePoint objects created
            // inside it run under the elevated identity, while objects taken from SPContext keep
            // the caller's.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                try
                {
                    
                    string accountName = tbAccountName.Text.Trim();
                    // The default parent is the domain root, bound with the configured service
                    // credentials. It is replaced below when a container named Users is found.
                    DirectoryEntry entry = new DirectoryEntry("LDAP://" + GetToolpartPropertyValue("DomainName"),
                                                      GetToolpartPropertyValue("UserName"), GetToolpartPropertyValue("Password"));

                    // Perform search in the domain controller.
                    string ldapQuery = "(&(objectClass=container)(name=Users))";
                    DirectorySearcher deSearch = ToolpartTemplate.CreateSearcher(GetToolpartPropertyValue("DomainName"), GetToolpartPropertyValue("UserName"), GetToolpartPropertyValue("Password"), ldapQuery);

                    if (deSearch != null)
                    {
                        // FindOne returns the first match or null. When no Users container is
                        // found, the account is created directly under the domain root bound
                        // above.
                        if (deSearch.FindOne() != null)
                        {
                            entry = deSearch.FindOne().GetDirectoryEntry();
                        }
                    }
                    // The CN is "First Last" built from the trimmed names when either is present,
                    // otherwise the account name. For example, first name F and last name L give
                    // CN=F L, and both empty with account u1 gives CN=u1. The entry exists only in
                    // memory until CommitChanges.
                    DirectoryEntry NewUser = entry.Children.Add("CN=" + ((tbFirstName.Text.Trim().Length > 0 || tbLastName.Text.Trim().Length > 0) ? tbFirstName.Text.Trim() + " "+tbLastName.Text.Trim() : accountName), "user");
                    NewUser.Properties["sAMAccountName"].Value = accountName;
                    // Empty name and email inputs leave their attributes unset rather than writing
                    // empty values. nameChanged records whether at least one name part was given.
                    bool nameChanged = false;
                    if (tbFirstName.Text.Trim().Length > 0)
                    {
                        NewUser.Properties["givenName"].Value = tbFirstName.Text.Trim();
                        nameChanged = true;
                    }
                    if (tbLastName.Text.Trim().Length > 0)
                    {
                        NewUser.Properties["sn"].Value = tbLastName.Text.Trim();
                        nameChanged = true;
                    }
                    if (nameChanged)
                    {
                        // The chained assignment writes the same "First Last" string to both
                        // displayName and name.
                        NewUser.Properties["displayName"].Value = NewUser.Properties["name"].Value = tbFirstName.Text.Trim() + " " + tbLastName.Text.Trim();
                    }
                    if (tbEmail.Text.Trim().Length > 0)
                    {
                        NewUser.Properties["mail"].Value = tbEmail.Text.Trim();
                    }
                    // The new object is committed before SetPassword is invoked on it, and
                    // committed again afterwards. If any of the three steps fails, the partly
                    // created entry is removed from its parent and a readable exception is thrown
                    // in place of the raw one.
                    try
                    {
                        NewUser.CommitChanges();
                        NewUser.Invoke("SetPassword", new object[] { tbPassword.Text });
                        NewUser.CommitChanges();
                    }
                    catch (Exception exSetPwd)
                    {
                        ErrorLog.LogError("PriradorCC:nu_pwd - " + exSetPwd.ToString() + (exSetPwd.InnerException != null ? " " + exSetPwd.InnerException.ToString() : ""));
                        // The message combines the localized "not created" text, formatted with
                        // the account name, with the error's message and any inner message, joined
                        // by HTML line breaks because ltMessage renders it.
                        InvalidPasswordException ex = new InvalidPasswordException(string.Format(Localization.GetLocalizedString("UserHasNotBeenCreated"), accountName) + "<br/>" + exSetPwd.Message + (exSetPwd.InnerException != null ? ("<br/>" + exSetPwd.InnerException.Message) : ""), exSetPwd.InnerException);

                        // A failure to remove the entry is only logged, so the password error is
                        // still the one thrown and shown to the user.
                        try
                        {
                            DirectoryEntry parentDE = NewUser.Parent;
                            if (parentDE != null)
                            {
                                parentDE.Children.Remove(NewUser);
                                parentDE.CommitChanges();
                            }
                        }
                        catch (Exception exPwdRemove)
                        {
                            ErrorLog.LogError("PriradorCC:nu_pwd du - " + exPwdRemove.ToString() + (exPwdRemove.InnerException != null ? " " + exPwdRemove.InnerException.ToString() : ""));
                        }
                        throw ex;
                    }


                    // Each flag is applied on its own, with its own commit, after the password is
                    // set. EnableUserAccount, PasswordChangeOnNextLogon and PasswordNeverExpires
                    // must hold True or False; any other value makes bool.Parse throw into the
                    // outer catch while the account already exists. val & ~0x2 clears that bit and
                    // keeps the rest, e.g. 0x202 becomes 0x200.
                    if (bool.Parse(GetToolpartPropertyValue("EnableUserAccount")))
                    {
                        int val = (int)NewUser.Properties["userAccountControl"].Value;
                        NewUser.Properties["userAccountControl"].Value = val & ~0x2;
                        NewUser.CommitChanges();
                    }
                    // OR sets bit 0x800000 and keeps the others, e.g. 0x200 becomes 0x800200.
                    // btnCreate_Click handles the same setting by writing pwdLastSet instead.
                    if (bool.Parse(GetToolpartPropertyValue("PasswordChangeOnNextLogon")))
                    {
                        int val = (int)NewUser.Properties["userAccountControl"].Value;
                        NewUser.Properties["userAccountControl"].Value = (val | 0x800000);
                        NewUser.CommitChanges();
                    }
                    // OR with 0x10000 sets that bit and leaves the others, e.g. 0x200 becomes
                    // 0x10200.
                    if (bool.Parse(GetToolpartPropertyValue("PasswordNeverExpires")))
                    {
                        int val = (int)NewUser.Properties["userAccountControl"].Value;
                        NewUser.Properties["userAccountControl"].Value = (val | 0x10000);
                        NewUser.CommitChanges();
                    }


                    // ADFieldsForCloning lists attribute names one per line; lines are split on
                    // CRLF and blank entries are dropped. Each attribute that has a value on the
                    // template is copied and committed on its own, so one rejected attribute does
                    // not stop the rest; here, copy failures are discarded without logging.
                    if (!string.IsNullOrEmpty(GetToolpartPropertyValue("ADFieldsForCloning")))
                    {
                        string[] fields = GetToolpartPropertyValue("ADFieldsForCloning").Split(new string[1] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        if (fields.Length > 0)
                        {
                            // Perform search in the domain controller.
                            string strLdapQuery = "(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(ddlUsersToClone.SelectedValue) + "))";
                            DirectorySearcher deSearch2 = ToolpartTemplate.CreateSearcher(GetToolpartPropertyValue("DomainName"), GetToolpartPropertyValue("UserName"), GetToolpartPropertyValue("Password"), strLdapQuery);
                            if (deSearch2 != null)
                            {
                                SearchResult userForCloningResult = deSearch2.FindOne();
                                if (userForCloningResult != null)
                                {
                                    DirectoryEntry userForCloningDir = userForCloningResult.GetDirectoryEntry();
                                    foreach (string fieldName in fields)
                                    {
                                        // Attributes that are empty on the template are skipped,
                                        // leaving the new user's attribute as it was after
                                        // creation.
                                        if (userForCloningDir.Properties[fieldName].Value != null)
                                        {
                                            try
                                            {
                                                NewUser.Properties[fieldName].Value = userForCloningDir.Properties[fieldName].Value;
                                                NewUser.CommitChanges();
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // settings OU for created user
                    if (bool.Parse(GetToolpartPropertyValue("AllowAddUserToADGroups")) && rblAdUserGroups.SelectedValue != "-1")
                    {
                        // The selected OU path is split on backslashes, e.g. "Staff\Sales" gives
                        // Staff and Sales. An OU qualifies when its distinguishedName contains
                        // OU=Staff and OU=Sales as substrings and its own ou attribute equals the
                        // last segment, Sales. The first qualifying OU in search order is used;
                        // when none qualifies, the user stays where it was created.
                        string[] userGroupTargetPath = rblAdUserGroups.SelectedValue.Split(new string[1]{"\\"}, StringSplitOptions.RemoveEmptyEntries);
                        string strLdapQuery = "(&(objectClass=organizationalUnit))";
                        DirectorySearcher ouSearch = ToolpartTemplate.CreateSearcher(GetToolpartPropertyValue("DomainName"), GetToolpartPropertyValue("UserName"), GetToolpartPropertyValue("Password"), strLdapQuery);
                        DirectoryEntry OUEntry = null;
                        if (ouSearch != null && ouSearch.FindAll() != null)
                        {
                            foreach (SearchResult ouResult in ouSearch.FindAll())
                            {
                                DirectoryEntry OU = ouResult.GetDirectoryEntry();
                                bool suitable = true;
                                // Both values are read with ToString on Value, so every returned
                                // OU must carry distinguishedName and ou; otherwise this throws
                                // into the outer catch.
                                string distinguishedName = OU.Properties["distinguishedName"].Value.ToString();
                                string OUName = OU.Properties["ou"].Value.ToString();
                                foreach (string OUNameInPath in userGroupTargetPath)
                                {
                                    if (distinguishedName.IndexOf("OU=" + OUNameInPath) < 0)
                                    {
                                        suitable = false;
                                    }
                                    if (!suitable) break;
                                }
                                // Matching every segment is not enough: the OU's own name must
                                // also equal the last path segment, so a parent OU whose
                                // distinguishedName happens to contain all the segments is not
                                // chosen.
                                if (suitable && (userGroupTargetPath[userGroupTargetPath.Length - 1] == OUName))
                                {
                                    OUEntry = OU;
                                }
                                if (OUEntry != null) break;
                            }
                            if (OUEntry != null)
                            {
                                // Moves the already committed account under the chosen OU; the
                                // second commit follows the move.
                                NewUser.MoveTo(OUEntry);
                                NewUser.CommitChanges();
                            }
                        }
                    }

                    // add user to SP groups
                    if (bool.Parse(GetToolpartPropertyValue("AllowAddUserToSPGroups")))
                    {
                        // A fresh SPSite is opened by id inside the elevated delegate, so the
                        // group updates run with elevated rights. The using blocks dispose both
                        // the site and the web even when a step throws.
                        using(SPSite spSite = new SPSite(SPContext.Current.Site.ID))
                        {
                            using (SPWeb spWeb = spSite.OpenWeb())
                            {
                                // Produces the DOMAIN\login form when the web application has a
                                // Windows-authenticated zone; otherwise the plain account name
                                // passes through unchanged.
                                string accountLogin = this.ToNetBiosAccountName(accountName, spWeb.Site.WebApplication);
                                SPGroup updatedGroup = null;
                                // Only ticked checkboxes count; when none is ticked, SharePoint is
                                // not touched at all and the account flags below stay as set
                                // earlier.
                                List<string> selectedGroups = new List<string>();
                                foreach (ListItem li in cblSPUserGroups.Items)
                                {
                                    if (li.Selected)
                                    {
                                        selectedGroups.Add(li.Value);
                                    }
                                }
                                if (selectedGroups.Count > 0)
                                {
                                    // When EnableUserAccount is false, bit 0x2 is cleared before
                                    // the user is resolved and added to groups, and it is set
                                    // again after the loop. The account is therefore enabled only
                                    // during these SharePoint steps and ends in the state the
                                    // setting asks for.
                                    if (!bool.Parse(GetToolpartPropertyValue("EnableUserAccount")))
                                    {
                                        try
                                        {
                                            int val = (int)NewUser.Properties["userAccountControl"].Value;
                                            NewUser.Properties["userAccountControl"].Value = val & ~0x2;
                                            NewUser.CommitChanges();
                                        }
                                        catch (Exception exSetEnable)
                                        {
                                            ErrorLog.LogError("PriradorCC:eua before adding to SPGroup - " + exSetEnable.ToString() + (exSetEnable.InnerException != null ? " " + exSetEnable.InnerException.ToString() : ""));
                                            throw exSetEnable;
                                        }
                                    }

                                    // Lookup order: first the web's AllUsers indexer, where a
                                    // not-found SPException is swallowed; then EnsureUser with the
                                    // login; then EnsureUser with an encoded Windows claim built
                                    // from the same login. Each failing step is logged and the
                                    // next one is tried.
                                    SPUser spUser = null;
                                    try
                                    {
                                        spUser = spWeb.AllUsers[accountLogin];
                                    }
                                    catch (SPException exUserNotFound) { }

                                    if (spUser == null)
                                    {
                                        try
                                        {
                                            spUser = spWeb.EnsureUser(accountLogin);
                                        }
                                        catch (Exception exEnsureUser)
                                        {
                                            ErrorLog.LogError(String.Format("PriradorCC: could not resolve user '{0}' for adding to SharePoint groups. {1}", accountLogin,
                                                exEnsureUser.ToString()));
                                        }

                                        // after "maintenance job - Update local users using active directory membership provider" the roleTypes no longer valid and
                                        // EnsureUser() fails
                                        if (spUser == null)
                                        {
                                            SPClaimProviderManager spClaimProviderManager = SPClaimProviderManager.Local;

                                            // Builds a claim of the Windows sAMAccountName
                                            // identifier type from the login; its encoded string
                                            // form is what EnsureUser receives.
                                            SPClaim newUserClaim = spClaimProviderManager.ConvertIdentifierToClaim(accountLogin, SPIdentifierTypes.WindowsSamAccountName);
                                            try
                                            {
                                                spUser = spWeb.EnsureUser(newUserClaim.ToEncodedString());
                                            }
                                            catch (Exception exEnsureUserClaim)
                                            {
                                                ErrorLog.LogError(String.Format("PriradorCC: could not resolve user '{0}' for adding to SharePoint groups. {1}", newUserClaim.ToEncodedString(),
                                                        exEnsureUserClaim.ToString()));
                                            }
                                        }
                                    }

                                    // Lets the group updates proceed in this request; it is set
                                    // back to false once the loop ends.
                                    spWeb.AllowUnsafeUpdates = true;

                                    // If every resolution step failed, no group is changed and the
                                    // user sees a success message; only the log records the
                                    // failure.
                                    if (spUser != null)
                                    {
                                        foreach (string groupName in selectedGroups)
                                        {
                                            // Reset on each pass so that a failed lookup cannot
                                            // reuse the previous group. A lookup that throws
                                            // ArgumentException is treated as a missing group and
                                            // skipped. A failing AddUser or Update is logged and
                                            // rethrown, which aborts the remaining groups and is
                                            // reported by the outer catch.
                                            updatedGroup = null;
                                            try
                                            {
                                                updatedGroup = spWeb.SiteGroups[groupName];
                                            }
                                            catch (ArgumentException exGroupNotFound)
                                            {
                                                updatedGroup = null;
                                            }
                                            if (updatedGroup != null)
                                            {
                                                try
                                                {
                                                    updatedGroup.AddUser(spUser);
                                                    updatedGroup.Update();
                                                }
                                                catch (Exception exRemoveAddSPGroup)
                                                {
                                                    ErrorLog.LogError("PriradorCC:auspg - " + exRemoveAddSPGroup.ToString() + (exRemoveAddSPGroup.InnerException != null ? " " + exRemoveAddSPGroup.InnerException.ToString() : ""));
                                                    throw exRemoveAddSPGroup;
                                                }
                                            }
                                        }
                                    }
                                    spWeb.AllowUnsafeUpdates = false;

                                    // OR restores bit 0x2, e.g. 0x200 becomes 0x202, undoing the
                                    // temporary change made before the group additions.
                                    if (!bool.Parse(GetToolpartPropertyValue("EnableUserAccount")))
                                    {
                                        try
                                        {
                                            int val = (int)NewUser.Properties["userAccountControl"].Value;
                                            NewUser.Properties["userAccountControl"].Value = val | 0x2;
                                            NewUser.CommitChanges();
                                        }
                                        catch (Exception exUnsetEnable)
                                        {
                                            ErrorLog.LogError("PriradorCC:eua after adding to SPGroup - " + exUnsetEnable.ToString() + (exUnsetEnable.InnerException != null ? " " + exUnsetEnable.InnerException.ToString() : ""));
                                            throw exUnsetEnable;
                                        }
                                    }

                                }
                            }
                        }
                    }
                    // Releases the bound parent container and the new user entry; reached only
                    // when no step above threw.
                    entry.Close();
                    NewUser.Close();
                }
                catch (Exception ex)
                {
                    // Any exception from the delegate lands here: its message is shown in red, the
                    // full text is logged and result is cleared. return leaves only the delegate,
                    // not the click handler.
                    DisplayMessage(true, System.Drawing.Color.Red, ex.Message);
                    ErrorLog.LogError(ex.ToString());
                    result = false;
                    
                    return;
                }
            });
            // The success message appears only when the delegate finished without error; otherwise
            // the red error message set in the catch remains.
            if (result)
            {
                DisplayMessage(true, System.Drawing.Color.Green, String.Format(Localization.GetLocalizedString("UserSuccessfullyCreated"), tbAccountName.Text.Trim()));
            }
        }

        /// <summary>
        /// Main create path. It repeats OnLoad's access rule, returning silently when denied, and
        /// validates the form. Then, inside one elevated delegate, it creates the account in order:
        /// object and password with rollback, account flags, attribute copy from a template, OU
        /// move, security group membership and SharePoint group membership, then emails the user.
        /// Each step after the password commits on its own, so a later failure leaves earlier
        /// changes in place while the outer catch reports it.
        /// </summary>
        void btnCreate_Click(object sender, EventArgs e)
        {
            SPUser currentUser = SPContext.Current.Web.CurrentUser;
            SPGroupCollection sPGroupCollection = currentUser.Groups;
            // The same rule as in OnLoad, checked again because this handler runs on any postback
            // that raises the click event, whatever the button's rendered state.
            bool allowed = false;
            if (!string.IsNullOrEmpty(GetToolpartPropertyValue("AllowedSPUserGroups")))
            {
                string[] allowedUserGroups = GetToolpartPropertyValue("AllowedSPUserGroups").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (SPGroup group in sPGroupCollection)
                {
                    if (allowedUserGroups != null && allowedUserGroups.Contains(group.Name))
                    {
                        allowed = true;
                        break;
                    }
                }
            }
            if (currentUser.IsSiteAdmin)
            {
                allowed = true;
            }

            if (!allowed)
            {
                return;
            }

            if(!FormIsValidated())
            {
                return;
            }
            bool result=true;
            // All directory and SharePoint work, plus the email, runs in this delegate. result is
            // captured so the code after it knows whether creation succeeded.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                try
                {
                   
                    
                    string accountName= tbAccountName.Text.Trim();
                    DirectoryEntry entry = new DirectoryEntry("LDAP://" + GetToolpartPropertyValue("DomainName"),
                                                      GetToolpartPropertyValue("UserName"), GetToolpartPropertyValue("Password"));

                    // Perform search in the domain controller.
                    string ldapQuery = "(&(objectClass=container)(name=Users))";
                    // CreateSearcher may return null, which is checked before searching; without a
                    // match, the domain root bound above stays the parent.
                    DirectorySearcher deSearch = ToolpartTemplate.CreateSearcher(GetToolpartPropertyValue("DomainName"), GetToolpartPropertyValue("UserName"), GetToolpartPropertyValue("Password"), ldapQuery);

                    if (deSearch != null)
                    {
                        if (deSearch.FindOne() != null)
                        {
                            entry = deSearch.FindOne().GetDirectoryEntry();
                        }
                    }
                    DirectoryEntry NewUser = entry.Children.Add("CN=" + ((tbFirstName.Text.Trim().Length > 0 || tbLastName.Text.Trim().Length > 0) ? tbFirstName.Text.Trim() + " " + tbLastName.Text.Trim() : accountName), "user");
                    NewUser.Properties["sAMAccountName"].Value = accountName;
                    NewUser.Properties["userPrincipalName"].Value = accountName+"@" + GetToolpartPropertyValue("DomainName").Trim();
                    bool nameChanged = false;
                    if (tbFirstName.Text.Trim().Length > 0)
                    {
                        NewUser.Properties["givenName"].Value = tbFirstName.Text.Trim();
                        nameChanged = true;
                    }
                    if (tbLastName.Text.Trim().Length > 0)
                    {
                        NewUser.Properties["sn"].Value = tbLastName.Text.Trim();
                        nameChanged = true;
                    }
                    if (nameChanged)
                    {
                        NewUser.Properties["displayName"].Value = NewUser.Properties["name"].Value = tbFirstName.Text.Trim() + " " + tbLastName.Text.Trim();
                    }
                    if (tbEmail.Text.Trim().Length > 0)
                    {
                        NewUser.Properties["mail"].Value = tbEmail.Text.Trim();
                    }

                    // The same commit, SetPassword, commit sequence as in Clone_Click: the object
                    // must exist before its password is set, and any failure removes the partly
                    // created entry before a readable exception is thrown.
                    try
                    {
                        NewUser.CommitChanges();
                        NewUser.Invoke("SetPassword", new object[] { tbPassword.Text });
                        NewUser.CommitChanges();
                    }
                    catch (Exception exSetPwd)
                    {
                        ErrorLog.LogError("PriradorCC:nu_pwd - " + exSetPwd.ToString() + (exSetPwd.InnerException != null ? " " + exSetPwd.InnerException.ToString() : ""));
                        InvalidPasswordException ex = new InvalidPasswordException(string.Format(Localization.GetLocalizedString("UserHasNotBeenCreated"), accountName) + "<br/>" + exSetPwd.Message + (exSetPwd.InnerException != null ? ("<br/>" + exSetPwd.InnerException.Message) : ""), exSetPwd.InnerException);
                        
                        try
                        {
                            DirectoryEntry parentDE = NewUser.Parent;
                            if (parentDE != null)
                            {
                                parentDE.Children.Remove(NewUser);
                                parentDE.CommitChanges();
                            }
                        }
                        catch (Exception exPwdRemove)
                        {
                            ErrorLog.LogError("PriradorCC:nu_pwd du - " + exPwdRemove.ToString() + (exPwdRemove.InnerException != null ? " " + exPwdRemove.InnerException.ToString() : ""));
                        }
                        throw ex;
                    }


                    // Each account flag has its own try block that logs with a distinct prefix and
                    // rethrows. The outer catch still shows the error, and the account remains
                    // created with the steps done so far.
                    if (bool.Parse(GetToolpartPropertyValue("EnableUserAccount")))
                    {
                        try
                        {
                            int val = (int)NewUser.Properties["userAccountControl"].Value;
                            NewUser.Properties["userAccountControl"].Value = val & ~0x2;
                            NewUser.CommitChanges();
                        }
                        catch (Exception exSetEnable)
                        {
                            ErrorLog.LogError("PriradorCC:eua - " + exSetEnable.ToString() + (exSetEnable.InnerException != null ? " " + exSetEnable.InnerException.ToString() : ""));
                            throw exSetEnable;
                        }
                    }
                    if (bool.Parse(GetToolpartPropertyValue("PasswordChangeOnNextLogon")))
                    {
                        try
                        {
                            // Writing pwdLastSet as 0 is how this path applies
                            // PasswordChangeOnNextLogon; userAccountControl is left untouched by
                            // this step.
                            NewUser.Properties["pwdLastSet"].Value = 0;
                            NewUser.CommitChanges();
                        }
                        catch (Exception exSetNextLogon)
                        {
                            ErrorLog.LogError("PriradorCC:pcnl - " + exSetNextLogon.ToString() + (exSetNextLogon.InnerException != null ? " " + exSetNextLogon.InnerException.ToString() : ""));
                            throw exSetNextLogon;
                        }
                    }
                    if (bool.Parse(GetToolpartPropertyValue("PasswordNeverExpires")))
                    {
                        try
                        {
                            int val = (int)NewUser.Properties["userAccountControl"].Value;
                            NewUser.Properties["userAccountControl"].Value = (val | 0x10000);
                            NewUser.CommitChanges();
                        }
                        catch (Exception exSetPwdNeverExpire)
                        {
                            ErrorLog.LogError("PriradorCC:pne - " + exSetPwdNeverExpire.ToString() + (exSetPwdNeverExpire.InnerException != null ? " " + exSetPwdNeverExpire.InnerException.ToString() : ""));
                            throw exSetPwdNeverExpire;
                        }
                    }

                    // copy additional AD fields from existing user 
                    if (ddlUsersToClone.SelectedValue != "-1" && !string.IsNullOrEmpty(GetToolpartPropertyValue("ADFieldsForCloning")))
                    {
                        string[] fields = GetToolpartPropertyValue("ADFieldsForCloning").Split(new string[1] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        if (fields.Length > 0)
                        {
                            // Perform search in the domain controller.
                            string strLdapQuery = "(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(ddlUsersToClone.SelectedValue) + "))";
                            DirectorySearcher deSearch2 = ToolpartTemplate.CreateSearcher(GetToolpartPropertyValue("DomainName"), GetToolpartPropertyValue("UserName"), GetToolpartPropertyValue("Password"), strLdapQuery);
                            if (deSearch2 != null)
                            {
                                SearchResult userForCloningResult = deSearch2.FindOne();
                                if (userForCloningResult != null)
                                {
                                    DirectoryEntry userForCloningDir = userForCloningResult.GetDirectoryEntry();
                                    foreach (string fieldName in fields)
                                    {
                                        if (userForCloningDir.Properties[fieldName].Value != null)
                                        {
                                            try
                                            {
                                                NewUser.Properties[fieldName].Value = userForCloningDir.Properties[fieldName].Value;
                                                NewUser.CommitChanges();
                                            }
                                            catch (Exception exCopyAdField) {
                                                ErrorLog.LogError("PriradorCC:clfield - " + fieldName + " " + exCopyAdField.ToString() + (exCopyAdField.InnerException != null ? " " + exCopyAdField.InnerException.ToString() : ""));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // settings OU for created user
                    if (bool.Parse(GetToolpartPropertyValue("AllowAddUserToADGroups")) && rblAdUserGroups.SelectedValue != "-1")
                    {
                        // The same OU matching as in Clone_Click: all path segments must appear as
                        // OU= substrings of the distinguishedName, and the last one must equal the
                        // OU's own name. Here a failed move is logged and rethrown.
                        string[] userGroupTargetPath = rblAdUserGroups.SelectedValue.Split(new string[1] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                        string strLdapQuery = "(&(objectClass=organizationalUnit))";
                        DirectorySearcher ouSearch = ToolpartTemplate.CreateSearcher(GetToolpartPropertyValue("DomainName"), GetToolpartPropertyValue("UserName"), GetToolpartPropertyValue("Password"), strLdapQuery);

                        DirectoryEntry OUEntry = null;
                        if (ouSearch != null && ouSearch.FindAll() != null)
                        {
                            foreach (SearchResult ouResult in ouSearch.FindAll())
                            {
                                DirectoryEntry OU= ouResult.GetDirectoryEntry();
                                bool suitable = true;
                                string distinguishedName= OU.Properties["distinguishedName"].Value.ToString();
                                string OUName = OU.Properties["ou"].Value.ToString();
                                foreach(string OUNameInPath in userGroupTargetPath)
                                {
                                    if(distinguishedName.IndexOf("OU="+OUNameInPath)<0)
                                    {
                                        suitable=false;
                                    }
                                    if(!suitable)break;
                                }
                                if(suitable && (userGroupTargetPath[userGroupTargetPath.Length-1]==OUName))
                                {
                                    OUEntry=OU;
                                }
                                if (OUEntry != null) break;
                            }
                            if (OUEntry != null)
                            {
                                try {
                                    NewUser.MoveTo(OUEntry);
                                    NewUser.CommitChanges();
                                }
                                catch (Exception exMoveNewUser)
                                {
                                    ErrorLog.LogError("PriradorCC:mou - " + exMoveNewUser.ToString() + (exMoveNewUser.InnerException != null ? " " + exMoveNewUser.InnerException.ToString() : ""));
                                    throw exMoveNewUser;
                                }
                            }
                        }
                    }

                    // settings security group for created user
                    if (bool.Parse(GetToolpartPropertyValue("AllowAddUserToSecurityGroup")))
                    { 
                        // check wich security groups were selected
                        List<string> selectedSecGroups = new List<string>();
                        foreach (ListItem li in cblAvailableSecurityGroups.Items)
                        {
                            if (li.Selected)
                            {
                                selectedSecGroups.Add(li.Value);
                            }
                        }

                        if (selectedSecGroups.Count > 0)
                        {
                            foreach (string selectedSecG in selectedSecGroups)
                            {
                                string[] groupPath = selectedSecG.Split(new string[1] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                                if (groupPath != null && groupPath.Length > 0)
                                {
                                    // The name is escaped before it goes into the filter, so a
                                    // group name containing parentheses or * matches literally
                                    // instead of altering the search.
                                    string strLdapQuery = "(&(objectClass=group)(name=" + EscapeLdapFilterValue(groupPath[groupPath.Length-1]) + "))";
                                    DirectorySearcher groupSearch = ToolpartTemplate.CreateSearcher(GetToolpartPropertyValue("DomainName"), GetToolpartPropertyValue("UserName"), GetToolpartPropertyValue("Password"), strLdapQuery);

                                    if (groupSearch != null && groupSearch.FindAll() != null)
                                    {
                                        foreach (SearchResult groupResult in groupSearch.FindAll())
                                        {
                                            DirectoryEntry secGroup = groupResult.GetDirectoryEntry();
                                            if (secGroup.Properties["name"].Value != null)
                                            {
                                                // The search may also return results whose name
                                                // differs, so only an exact, case-sensitive string
                                                // match is updated. Several groups with the same
                                                // name in different places all receive the user.
                                                if(secGroup.Properties["name"].Value.ToString()== groupPath[groupPath.Length-1])
                                                {
                                                    try
                                                    {
                                                        // Membership is written on the group's member
                                                        // attribute, so the group object is the one
                                                        // committed, not the user.
                                                        secGroup.Properties["member"].Add(NewUser.Properties["distinguishedName"].Value.ToString());
                                                        secGroup.CommitChanges();
                                                    }
                                                    catch (Exception exAddSecGr)
                                                    {
                                                        ErrorLog.LogError("PriradorCC:asg - " + exAddSecGr.ToString() + (exAddSecGr.InnerException != null ? " " + exAddSecGr.InnerException.ToString() : ""));
                                                        throw exAddSecGr;
                                                    }
                                                }
                                            }
                                        }
                                        
                                    }
                                }
                            }
                        }
                    }


                    // add user to SP groups
                    if (bool.Parse(GetToolpartPropertyValue("AllowAddUserToSPGroups")))
                    {
                        // The same SharePoint group sequence as in Clone_Click, except that
                        // AllowUnsafeUpdates is switched on before the user is resolved rather
                        // than after.
                        using (SPSite spSite = new SPSite(SPContext.Current.Site.ID))
                        {
                            using (SPWeb spWeb = spSite.OpenWeb())
                            {
                                string accountLogin = this.ToNetBiosAccountName(accountName, spWeb.Site.WebApplication);
                                SPGroup updatedGroup = null;
                                List<string> selectedGroups = new List<string>();
                                foreach (ListItem li in cblSPUserGroups.Items)
                                {
                                    if (li.Selected)
                                    {
                                        selectedGroups.Add(li.Value);
                                    }
                                }
                                if (selectedGroups.Count > 0)
                                {
                                    if (!bool.Parse(GetToolpartPropertyValue("EnableUserAccount")))
                                    {
                                        try
                                        {
                                            int val = (int)NewUser.Properties["userAccountControl"].Value;
                                            NewUser.Properties["userAccountControl"].Value = val & ~0x2;
                                            NewUser.CommitChanges();
                                        }
                                        catch (Exception exSetEnable)
                                        {
                                            ErrorLog.LogError("PriradorCC:eua before adding to SPGroup - " + exSetEnable.ToString() + (exSetEnable.InnerException != null ? " " + exSetEnable.InnerException.ToString() : ""));
                                            throw exSetEnable;
                                        }
                                    }

                                    SPUser spUser = null;
                                    try
                                    {
                                        // The AllUsers indexer throws SPException for an unknown
                                        // login; that case leaves spUser null so the EnsureUser
                                        // steps below are tried.
                                        spUser = spWeb.AllUsers[accountLogin];
                                    }
                                    catch (SPException exUserNotFound) { }

                                    spWeb.AllowUnsafeUpdates = true;

                                    if (spUser == null)
                                    {
                                        try
                                        {
                                            spUser = spWeb.EnsureUser(accountLogin);
                                        }
                                        catch (Exception exEnsureUser)
                                        {
                                            ErrorLog.LogError(String.Format("PriradorCC: could not resolve user '{0}' for adding to SharePoint groups. {1}", accountLogin,
                                                exEnsureUser.ToString()));
                                        }

                                        // after "maintenance job - Update local users using active directory membership provider" the roleTypes no longer valid and
                                        // EnsureUser() fails
                                        if (spUser == null)
                                        {
                                            SPClaimProviderManager spClaimProviderManager = SPClaimProviderManager.Local;

                                            SPClaim newUserClaim = spClaimProviderManager.ConvertIdentifierToClaim(accountLogin, SPIdentifierTypes.WindowsSamAccountName);
                                            try
                                            {
                                                spUser = spWeb.EnsureUser(newUserClaim.ToEncodedString());
                                            }
                                            catch (Exception exEnsureUserClaim)
                                            {
                                                ErrorLog.LogError(String.Format("PriradorCC: could not resolve user '{0}' for adding to SharePoint groups. {1}", newUserClaim.ToEncodedString(),
                                                        exEnsureUserClaim.ToString()));
                                            }
                                        }
                                    }

                                    if (spUser != null)
                                    {
                                        foreach (string groupName in selectedGroups)
                                        {
                                            updatedGroup = null;
                                            try
                                            {
                                                // A name that throws ArgumentException on lookup is
                                                // treated as a missing group and skipped without a
                                                // message.
                                                updatedGroup = spWeb.SiteGroups[groupName];
                                            }
                                            catch(ArgumentException exGroupNotFound) 
                                            {
                                                updatedGroup = null;
                                            }
                                            if(updatedGroup != null)
                                            {
                                                try
                                                {
                                                    updatedGroup.AddUser(spUser);
                                                    updatedGroup.Update();
                                                }
                                                catch (Exception exRemoveAddSPGroup)
                                                {
                                                    ErrorLog.LogError("PriradorCC:auspg - " + exRemoveAddSPGroup.ToString() + (exRemoveAddSPGroup.InnerException != null ? " " + exRemoveAddSPGroup.InnerException.ToString() : ""));
                                                    throw exRemoveAddSPGroup;
                                                }
                                            }
                                        }
                                    }
                                    spWeb.AllowUnsafeUpdates = false;
                                    

                                    if (!bool.Parse(GetToolpartPropertyValue("EnableUserAccount")))
                                    {
                                        try
                                        {
                                            int val = (int)NewUser.Properties["userAccountControl"].Value;
                                            // Restores bit 0x2 so the account ends disabled, as
                                            // the EnableUserAccount setting requires, after the
                                            // SharePoint groups were updated.
                                            NewUser.Properties["userAccountControl"].Value = val | 0x2; 
                                            NewUser.CommitChanges();
                                        }
                                        catch (Exception exUnsetEnable)
                                        {
                                            ErrorLog.LogError("PriradorCC:eua after adding to SPGroup - " + exUnsetEnable.ToString() + (exUnsetEnable.InnerException != null ? " " + exUnsetEnable.InnerException.ToString() : ""));
                                            throw exUnsetEnable;
                                        }
                                    }

                                }
                            }
                            
                        }
                    }
                    entry.Close();
                    NewUser.Close();
                }
                catch (Exception ex)
                {
                    DisplayMessage(true, System.Drawing.Color.Red, ex.Message);
                    ErrorLog.LogError(ex.ToString());
                    result=false;
                    // A failed creation never leaves the edit control requested, even if an
                    // earlier request set it.
                    ShowEditControl = false;
                    return;
                }

                // result is always true here, because the catch returned from the delegate before
                // this point. The email is sent only when an address was entered,
                // SendEmailAfterCreating parses as true and EmailText is set.
                if (result)
                {
                    // email user about account creation, if it has email
                    try
                    {
                        if (!string.IsNullOrEmpty(tbEmail.Text.Trim())
                            && !string.IsNullOrEmpty(GetToolpartPropertyValue("SendEmailAfterCreating"))
                            && !string.IsNullOrEmpty(GetToolpartPropertyValue("EmailText"))
                            && bool.Parse(GetToolpartPropertyValue("SendEmailAfterCreating")))
                        {
                            // EmailText is a format string in which {0} becomes the account name
                            // and {1} the trimmed password; a failure to send is logged and does
                            // not affect the success message.
                            SPUtility.SendEmail(SPContext.Current.Web, false, false, tbEmail.Text.Trim(),
                                Localization.GetLocalizedString("CreatedUserEmailSubject"),
                                string.Format(GetToolpartPropertyValue("EmailText"), tbAccountName.Text.Trim(), tbPassword.Text.Trim()));
                        }
                    }
                    catch (Exception exSendEmail)
                    {
                        // ignore send email exceptions
                        ErrorLog.LogError("PriradorCC: send e-mail exception - " + exSendEmail.ToString());
                    }

                    
                }

              
            });
            // The success text depends on the template list: a real selection reports the
            // template's display text as cloned, otherwise the account name is reported as
            // created.
            if(result)
            {
                if (!string.IsNullOrEmpty(ddlUsersToClone.SelectedValue) && ddlUsersToClone.SelectedValue != "-1")
                {
                    DisplayMessage(true, Color.Green, String.Format(Localization.GetLocalizedString("UserSuccessfullyCloned"), ddlUsersToClone.SelectedItem.Text));
                }
                else
                {
                    DisplayMessage(true, Color.Green, String.Format(Localization.GetLocalizedString("UserSuccessfullyCreated"), tbAccountName.Text.Trim()));

                }
            }
            // Edit mode is requested only when creation succeeded and EditUserAfterCreateEnabled
            // holds.
            if (EditUserAfterCreateEnabled && result)
            {
                ShowEditControl = true;
            }
            
        }

        /// <summary>
        /// Redirects to the VSourcePage request value when it passes IsLocalRedirectUrl; the true
        /// argument ends the response there. Otherwise it clears every text box, drops edit mode
        /// and rebuilds the option lists by resetting IsBound before calling BindControls.
        /// </summary>
        void btnCancel_Click(object sender, EventArgs e)
        {
            if (Request["VSourcePage"] != null && IsLocalRedirectUrl(Request["VSourcePage"]))
            {
                Response.Redirect(Request["VSourcePage"], true);
            }
            IsBound = false;
            tbAccountName.Text = tbPassword.Text = tbConfirmPassword.Text = tbFirstName.Text = tbLastName.Text = tbEmail.Text = string.Empty;
            ShowEditControl = false;
            BindControls();
        }

        /// <summary>
        /// Accepts only URLs that resolve to http or https on the same host and port as the current
        /// request. Examples: "/sites/a/default.aspx" resolves to the current authority and passes;
        /// "//other.example/x" resolves to authority other.example and fails; "javascript:x" has
        /// scheme javascript and fails.
        /// </summary>
        private bool IsLocalRedirectUrl(string url)
        {
            // Empty input, any control character and any backslash are rejected before parsing, so
            // such values never reach Uri.
            if (string.IsNullOrEmpty(url) || url.Any(c => char.IsControl(c) || c == '\\'))
            {
                return false;
            }
            Uri target;
            // Relative values are resolved against Request.Url, while absolute ones keep their own
            // scheme and host; a value that cannot form a URI is rejected.
            if (!Uri.TryCreate(Request.Url, url, out target))
            {
                return false;
            }
            // Authority includes any non-default port, compared without regard to case, so the
            // same host on another port fails.
            return (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
                && string.Equals(target.Authority, Request.Url.Authority, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Labels are localized on every request, just before rendering and after any handler has
        /// run, so they are filled even when BindControls skipped its work.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            InitializeControls();
            base.OnPreRender(e);
        }


        /// <summary>
        /// Binds the lists first, then enables the create button only for users who pass the access
        /// rule. An anonymous request, where CurrentUser is null, is never allowed. Disabling only
        /// changes rendering; the click handlers check again.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            BindControls();

            //hide controls by security
            SPUser currentUser = SPContext.Current.Web.CurrentUser;
            bool allowed = false;
            if (currentUser != null)
            {
                SPGroupCollection sPGroupCollection = currentUser.Groups;

                if (!string.IsNullOrEmpty(GetToolpartPropertyValue("AllowedSPUserGroups")))
                {
                    string[] allowedUserGroups = GetToolpartPropertyValue("AllowedSPUserGroups").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (SPGroup group in sPGroupCollection)
                    {
                        if (allowedUserGroups != null && allowedUserGroups.Contains(group.Name))
                        {
                            allowed = true;
                            break;
                        }
                    }
                }
                if (currentUser.IsSiteAdmin)
                {
                    allowed = true;
                }
            }

            if (!allowed)
            {
                btnCreate.Enabled = false;
                return;
            }

            btnCreate.Enabled = true;
        }
        #endregion

        #region =================Methods=========================
        /// <summary>
        /// Sets only the label and button texts from localized resources; the option lists and
        /// section visibility are handled by BindControls.
        /// </summary>
        private void InitializeControls()
        {
            lbCloneComment.Text = Localization.GetLocalizedString("CloneComment");
            ltAccountName.Text = Localization.GetLocalizedString("AccountName");
            ltPassword.Text = Localization.GetLocalizedString("Password");
            ltConfirmPassword.Text = Localization.GetLocalizedString("ConfirmPassword");
            ltFirstName.Text = Localization.GetLocalizedString("FirstName");
            ltLastName.Text = Localization.GetLocalizedString("LastName");
            ltEmail.Text = Localization.GetLocalizedString("Email");
            ltAvailableADUserGroups.Text = Localization.GetLocalizedString("AvailableADUSerGroups");
            ltAvailableSPUserGroups.Text = Localization.GetLocalizedString("AvailableSPUserGroups");
            btnCreate.Text = Localization.GetLocalizedString("CreateButtonText");
            btnCancel.Text = Localization.GetLocalizedString("CancelButtonText");
            

            ltAvailableSecurityGroups.Text = Localization.GetLocalizedString("AvailableADSecurityGroups");

        }

        /// <summary>
        /// Runs the four Display methods once per bound state and hides the message label. Each
        /// Display method sets its section's visibility from a setting and refills its list.
        /// </summary>
        internal void BindControls()
        {
            if (!this.IsBound)
            {
                ltMessage.Visible = false;
                DisplayClone();
                DisplayGroups();
                DisplayGroupsSP();
                DisplaySecurityGroups();
                this.IsBound = true;
            }
        }

        

        /// <summary>
        /// divClone's visibility follows AllowCloneUsers only when that setting is non-empty;
        /// otherwise the markup default stays. UsersForCloning is a JSON object that maps account
        /// name to display text; e.g. {"u1":"User One"} adds an item showing User One with value
        /// u1, after the -1 "not selected" item.
        /// </summary>
        private void DisplayClone()
        {
            if (!string.IsNullOrEmpty(GetToolpartPropertyValue("AllowCloneUsers")))
            {
                divClone.Visible = bool.Parse(GetToolpartPropertyValue("AllowCloneUsers"));
            }
            if (divClone.Visible)
            {
                ddlUsersToClone.Items.Clear();
                ddlUsersToClone.Items.Insert(0, new ListItem(Localization.GetLocalizedString("NotSelected"), "-1"));
                string jsonString = GetToolpartPropertyValue("UsersForCloning");
                if (!string.IsNullOrEmpty(jsonString))
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    // A literal [] is skipped before dictionary deserialization, so an empty list
                    // yields just the "not selected" item.
                    if (jsonString.Trim() != "[]")
                    {
                        Dictionary<string, string> users = serializer.Deserialize<Dictionary<string, string>>(jsonString);
                        if (users != null && users.Count > 0)
                        {
                            foreach (string key in users.Keys)
                            {
                                ddlUsersToClone.Items.Add(new ListItem(users[key], key));
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Visibility follows AllowAddUserToADGroups when that setting is set.
        /// AvailableADUserGroups is a semicolon-separated list of OU paths. The -1 "don't add" item
        /// is inserted at index 0 after the others and preselected, so no OU move happens unless
        /// the user picks one. With an empty setting, the existing items are left unchanged.
        /// </summary>
        private void DisplayGroups()
        {
            if (!string.IsNullOrEmpty(GetToolpartPropertyValue("AllowAddUserToADGroups")))
            {
                divADGroups.Visible = bool.Parse(GetToolpartPropertyValue("AllowAddUserToADGroups"));
            }

            if (divADGroups.Visible)
            {
                string groups = GetToolpartPropertyValue("AvailableADUserGroups");
                if (!string.IsNullOrEmpty(groups))
                {
                    rblAdUserGroups.Items.Clear();
                    string[] adGroups = groups.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string grp in adGroups)
                    {
                        rblAdUserGroups.Items.Add(new ListItem(grp, grp));
                    }
                    rblAdUserGroups.Items.Insert(0, new ListItem(Localization.GetLocalizedString("DontAddToADGroup"), "-1"));
                    rblAdUserGroups.Items[0].Selected = true;
                }
            }
        }

        /// <summary>
        /// The semicolon-separated AvailableSPUserGroups setting becomes one unticked checkbox per
        /// group name, e.g. "Members;Visitors" gives two boxes; the section's visibility follows
        /// AllowAddUserToSPGroups when that setting is set.
        /// </summary>
        private void DisplayGroupsSP()
        {
            if (!string.IsNullOrEmpty(GetToolpartPropertyValue("AllowAddUserToSPGroups")))
            {
                divSpGroups.Visible = bool.Parse(GetToolpartPropertyValue("AllowAddUserToSPGroups"));
            }
            if (divSpGroups.Visible)
            {
                string groups = GetToolpartPropertyValue("AvailableSPUserGroups");
                if (!string.IsNullOrEmpty(groups))
                {
                    cblSPUserGroups.Items.Clear();
                    string[] adGroups = groups.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string grp in adGroups)
                    {
                        cblSPUserGroups.Items.Add(new ListItem(grp, grp));
                    }
                }
            }
        }


        /// <summary>
        /// The same pattern for the AllowAddUserToSecurityGroup flag and the
        /// AvailableSecurityGroups list; each value is a path whose last segment names the AD
        /// group.
        /// </summary>
        private void DisplaySecurityGroups()
        {
            if (!string.IsNullOrEmpty(GetToolpartPropertyValue("AllowAddUserToSecurityGroup")))
            {
                divSecurityGroups.Visible = bool.Parse(GetToolpartPropertyValue("AllowAddUserToSecurityGroup"));
            }


            if (divSecurityGroups.Visible)
            {
                string groups = GetToolpartPropertyValue("AvailableSecurityGroups");
                if (!string.IsNullOrEmpty(groups))
                {
                    cblAvailableSecurityGroups.Items.Clear();
                    string[] adGroups = groups.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string grp in adGroups)
                    {
                        cblAvailableSecurityGroups.Items.Add(new ListItem(grp, grp));
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, which shows its message: account
        /// name, password and confirmation must each be non-empty after trimming, the untrimmed
        /// passwords must be equal, and a given email must match the pattern. Example: password
        /// "abc " with confirmation "abc" passes the emptiness checks but fails the equality check.
        /// </summary>
        private bool FormIsValidated()
        {
            bool valid = true;

            // check fields and show error messages
            if (tbAccountName.Text.Trim().Length == 0)
            {
                DisplayMessage(true, Color.Red, Localization.GetLocalizedString("LoginRequired"));
                return false;
            }
            if (tbPassword.Text.Trim().Length == 0)
            {
                DisplayMessage(true, Color.Red, Localization.GetLocalizedString("PasswordRequired"));
                return false;
            }
            if (tbConfirmPassword.Text.Trim().Length == 0)
            {
                DisplayMessage(true, Color.Red, Localization.GetLocalizedString("PasswordConfirmRequired"));
                return false;
            }
            if (tbConfirmPassword.Text != tbPassword.Text)
            {
                DisplayMessage(true, Color.Red, Localization.GetLocalizedString("PasswordsMustBeIdentical"));
                return false;
            }
            if (tbEmail.Text.Trim().Length > 0)
            {
                string emailPattern = @"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,4}$";
                System.Text.RegularExpressions.Regex emailValidate = new System.Text.RegularExpressions.Regex(emailPattern);
                if (!emailValidate.IsMatch(tbEmail.Text.Trim()))
                {
                    
                    DisplayMessage(true, Color.Red, Localization.GetLocalizedString("EnterValidEmail"));
                    return false;
                }
            }

            return valid;
        }


        /// <summary>
        /// With visible false, only the label is hidden; its previous text and colour are kept for
        /// the next visible call.
        /// </summary>
        private void DisplayMessage(bool visible, System.Drawing.Color messageColor, string messageText)
        {
            ltMessage.Visible = visible;
            if (visible)
            {
                ltMessage.ForeColor = messageColor;
                ltMessage.Text = messageText;
            }
        }

        /// <summary>
        /// Escapes the characters that carry meaning in an LDAP search filter by writing a
        /// backslash and their two-digit hex code, e.g. "a*(b)" becomes "a\2a\28b\29". The
        /// backslash itself is escaped too, so existing backslashes cannot start an escape. Null or
        /// empty input is returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }


        /// <summary>
        /// Native call that maps a binary SID to account and domain names. SetLastError lets the
        /// Win32Exception thrown on failure carry the error code. The names are written into
        /// StringBuilders whose capacities are passed by reference as lengths.
        /// </summary>
        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool LookupAccountSid(
          string systemName,
          [MarshalAs(UnmanagedType.LPArray)] byte[] sid,
          System.Text.StringBuilder name,
          ref int cbName,
          System.Text.StringBuilder referencedDomainName,
          ref int cbReferencedDomainName,
          ref SID_NAME_USE use
        );
        /// <summary>
        /// The account type reported by LookupAccountSid. Members count up from 1, so
        /// SidTypeUnknown, the initial value passed in, is 8.
        /// </summary>
        internal enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }
        /// <summary>
        /// Turns a bare account name into domain\login form for Windows-authenticated web
        /// applications. Names that are empty or already contain ':' or '\' are returned unchanged.
        /// The input is also returned unchanged when no IIS zone of the web application uses
        /// Windows authentication, or when any step throws. With a null web application, the check
        /// is skipped and translation is attempted.
        /// </summary>
        internal string ToNetBiosAccountName(string account, SPWebApplication webAppToCkeck)
        {
            if (string.IsNullOrEmpty(account) || account.IndexOf(':') >= 0 || account.IndexOf('\\') >= 0)
            {
                return account;
            }
            try
            {
                bool ntlm = false;
                if (webAppToCkeck != null)
                {
                    foreach (SPIisSettings iisSetting in webAppToCkeck.IisSettings.Values)
                    {
                        // One Windows-authenticated zone is enough; the loop stops at the first
                        // one found.
                        if (iisSetting.AuthenticationMode == System.Web.Configuration.AuthenticationMode.Windows)
                        {
                            ntlm = true;
                            break;
                        }
                    }
                    if (!ntlm)
                    {
                        return account;
                    }
                }
                // Resolves the name to a SID through NTAccount, then copies the SID into a byte
                // array of exactly BinaryLength bytes for the native call.
                SecurityIdentifier sid =
                 (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
                byte[] byteUser = new byte[sid.BinaryLength];
                sid.GetBinaryForm(byteUser, 0);

                StringBuilder sbDomain = new StringBuilder(256);
                StringBuilder sbAccount = new StringBuilder(256);
                SID_NAME_USE sidtype = SID_NAME_USE.SidTypeUnknown;
                int sbAccountLength = 256;
                int sbDomainLength = 256;

                // A null system name makes the lookup run on the local computer; each buffer holds
                // 256 characters, and a false return becomes a Win32Exception that the catch below
                // turns into the original name.
                if (!LookupAccountSid(null, byteUser, sbAccount, ref sbAccountLength, sbDomain, ref sbDomainLength, ref sidtype))
                {
                    throw new Win32Exception();
                }

                string domain = sbDomain.ToString();
                // The login is lowercased and cut at the first '@' when that sign is not at
                // position 0, e.g. domain DOM and account "NewUser@dom" give DOM\newuser.
                string login = sbAccount.ToString().ToLowerInvariant();
                int ampIndex = login.IndexOf('@');
                if (ampIndex > 0)
                {
                    login = login.Substring(0, ampIndex);
                }
                return domain + '\\' + login;
            }
            catch (Exception)
            {
                // Any failure, including a name that cannot be translated to a SID, returns the
                // original name, so the callers' EnsureUser steps still get a value to try.
                return account;
            }
        }

        #endregion
    }
}
