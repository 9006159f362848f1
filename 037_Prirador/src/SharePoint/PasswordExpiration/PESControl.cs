/*
 * Renders and handles a SharePoint settings page for password-expiration notices. It covers the
 * directory connection, the SMTP choice (site mail or a custom server), the notice schedule,
 * excluded users and the message template. On the first non-postback load by a site collection
 * administrator, the page fills its controls from the settings read by
 * PassExpirationHelper.LoadSettings(Guid.Empty). The two test buttons try the directory login and
 * send a test mail with the values currently on the form. Save writes everything back through
 * PassExpirationHelper.SaveSettings and then redirects to the site settings page. Passwords never
 * go into view state: only a cache key is kept there, and the stored notice days are kept so a
 * save can tell whether the schedule changed.
 */
using System;
using System.Web.UI;
using System.Security;
using System.Xml.Serialization;
using System.Collections;

using System.Runtime.Serialization.Json;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;

using System.Net.Mail;

using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Web;
using System.Drawing;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;

namespace Prirador.SharePoint.PasswordExpiration
{
    /// <summary>
    /// Page control whose child control fields are bound from the markup; each protected field
    /// below must match a control ID there, or it stays null.
    /// </summary>
    [CLSCompliant(false)]
    public class PESControl : BaseControl
    {
        #region Controls

        protected UpdatePanel upSMTP;
        protected Button btnSave;
        protected Button btnCancel;
        protected Button btnSave2;
        protected Button btnCancel2;
        protected Button btnTestDConnection;
        protected Label lbTestDConnectionResult;
        protected RadioButtonList rblSMTPType;
        protected Panel pnCustomSMTP;
        protected TextBox tbDomainName;
        protected TextBox tbDomainLogin;
        protected TextBox tbDomainPass;
        protected TextBox tbServerName;
        protected TextBox tbPort;
        protected TextBox tbLogin;
        protected TextBox tbPassword;
        protected RadioButtonList rblSCType;
        protected TextBox tbFromName;
        protected TextBox tbFromEmail;
        protected Button btnTestEmail;
        protected Label lbTestMessage;
        protected TextBox tbFirstNotificationDays;
        protected TextBox tbSecondNotificationDays;
        protected TextBox tbDailyNotificationDays;
        protected DropDownList ddlPNH;
        protected DropDownList ddlPNM;
        protected PeopleEditor peExcludeUsersGroups;
        protected TextBox tbEmailSubject;
        protected PlaceHolder phMessageTemplate;
        protected CKEditor.NET.CKEditorControl ckEditor;
        protected RadioButtonList rblEmailCopyOptions;
        protected TextBox tbEmailCopyAddressess;
        protected Label lbRightsMessage;
        protected Panel pnMain;
        protected Literal ltDomainSettings;
        protected Literal ltDomainName;
        protected Literal ltDomainLogin;
        protected Literal ltDomainPass;
        protected Literal ltSMTPSettings;
        protected Literal ltSMTPServer;
        protected Literal ltSMTPPort;
        protected Literal ltSMTPLogin;
        protected Literal ltSMTPPass;
        protected Literal ltSecureConnection;
        protected Literal ltFromName;
        protected Literal ltFromEmail;
        protected Literal ltNotificationSchedule;
        protected Literal ltFirstNotification;
        protected Literal ltSecondNotification;
        protected Literal ltDailyNotification;
        protected Literal ltPreferableSendingTime;
        protected Literal ltExcludedUsers;
        protected Literal ltEmailMessageTemplate;
        protected Literal ltSubject;
        protected Literal ltMessage;
        protected Literal ltInsertTagsMessage;
        protected Literal ltMessageDateFormat;
        protected HyperLink hlMessageDateFormat;
        protected TextBox tbMessageDateFormat;
        protected Literal ltSendCopyMessage;
        protected Literal ltEmails;
        protected Literal ltEnableClientSideNotifications;
        protected CheckBox cbEnableClientSideNotifications;

        #endregion

        #region Properties

        /// <summary>
        /// The SMTP and directory passwords are not written into the page's view state: it keeps a key, and the
        /// password is held in the server's cache (30 minutes from its last use). If the cache has lost it, the
        /// stored password is read again.
        /// </summary>
        private string tempPass
        {
            // Returns the cached SMTP password under the key kept in view state. If that cache
            // entry has expired, the saved value is read again. Without a key the result is null,
            // for example on a postback after a load that found no stored SMTP password.
            get
            {
                if (ViewState["TempPass"] != null)
                {
                    return HttpRuntime.Cache[ViewState["TempPass"].ToString()] as string ?? StoredPass(PassExpirationHelper.SmtpPass);
                }
                return null;
            }
            set
            {
                // Every assignment stores the value under a new cache key. The entry for the
                // previous key is not removed; it simply expires after 30 idle minutes.
                ViewState["TempPass"] = KeepPass(value);
            }
        }

        /// <summary>
        /// Same scheme as tempPass, for the directory account password, with its own view-state key
        /// and stored-setting fallback.
        /// </summary>
        private string tempDPass
        {
            get
            {
                if (ViewState["TempDPass"] != null)
                {
                    return HttpRuntime.Cache[ViewState["TempDPass"].ToString()] as string ?? StoredPass(PassExpirationHelper.DirectoryPass);
                }
                return null;
            }
            set
            {
                ViewState["TempDPass"] = KeepPass(value);
            }
        }

        /// <summary>
        /// Puts the password into the application cache with a 30-minute sliding expiration and
        /// returns a fresh 32-hex-digit GUID key. Only that key reaches the page. A null password
        /// gives a null key, so nothing is cached.
        /// </summary>
        private static string KeepPass(string pass)
        {
            if (pass == null)
            {
                return null;
            }
            string key = Guid.NewGuid().ToString("N");
            HttpRuntime.Cache.Insert(key, pass, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(30));
            return key;
        }

        /// <summary>
        /// Rereads the saved settings and returns the named entry as a string. It returns null if
        /// there are no settings or the entry is missing. A non-string value would make the cast
        /// throw.
        /// </summary>
        private static string StoredPass(string name)
        {
            var settings = PassExpirationHelper.LoadSettings(Guid.Empty);
            return settings != null && settings.ContainsKey(name) ? (string)settings[name] : null;
        }

        /// <summary>
        /// Saved first-notice day count, as loaded. SaveSettings compares against it to detect a
        /// schedule change. With nothing stored the getter returns 10, and any value of 0 or below
        /// is stored as 10.
        /// </summary>
        private int tempFirstNoticationDays
        {
            get
            {
                if (ViewState["TFND"] != null)
                {
                    return (int)ViewState["TFND"];
                }
                return 10;
            }
            set
            {
                if (value > 0)
                {
                    ViewState["TFND"] = value;
                }
                else
                {
                    ViewState["TFND"] = 10;
                }
            }
        }

        /// <summary>
        /// Saved second-notice day count; -1 when nothing was loaded. Unlike the first count, any
        /// value is stored as given.
        /// </summary>
        private int tempSecondNoticationDays
        {
            get
            {
                if (ViewState["TSND"] != null)
                {
                    return (int)ViewState["TSND"];
                }
                return -1;
            }
            set
            {
                ViewState["TSND"] = value;
            }
        }

        /// <summary>
        /// Saved daily-notice day count; -1 when nothing was loaded, stored as given.
        /// </summary>
        private int tempDailyNoticationDays
        {
            get
            {
                if (ViewState["TDND"] != null)
                {
                    return (int)ViewState["TDND"];
                }
                return -1;
            }
            set
            {
                ViewState["TDND"] = value;
            }
        }

        #endregion

        #region Control Handlers

        /// <summary>
        /// Handlers are attached in OnInit so they exist before postback events are raised. Both
        /// save buttons share one handler, and so do both cancel buttons.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            btnCancel.Click += new EventHandler(btnCancel_Click);
            btnCancel2.Click += new EventHandler(btnCancel_Click);

            rblSMTPType.SelectedIndexChanged += new EventHandler(rblSMTPType_SelectedIndexChanged);
            btnSave.Click += new EventHandler(btnSave_Click);
            btnSave2.Click += new EventHandler(btnSave_Click);
            btnTestEmail.Click += new EventHandler(btnTestEmail_Click);
            btnTestDConnection.Click += new EventHandler(btnTestDConnection_Click);

            // The excluded-people picker accepts users only, allows several entries and typed
            // names, and may be left empty.
            peExcludeUsersGroups.AllowEmpty = true;
            peExcludeUsersGroups.AllowTypeIn = true;
            peExcludeUsersGroups.SelectionSet = "User";
            peExcludeUsersGroups.MultiSelect = true;
            // The resource language is fixed to English before Localize reads any strings.
            ResourceHelper.SetLocalization("1033.English");

            Localize();

            // When CheckLicense returns true for this control, both the main panel and the rights
            // label are hidden, so the page shows neither form nor message.
            if (ResourceHelper.CheckLicense(this, true))
            {
                pnMain.Visible = false;
                lbRightsMessage.Visible = false;
            }
        }

        /// <summary>
        /// Checks the directory settings on the form by searching for any user object with the
        /// given domain, login and password. The result is shown in lbTestDConnectionResult.
        /// </summary>
        void btnTestDConnection_Click(object sender, EventArgs e)
        {
            string domainName = tbDomainName.Text.Trim();
            string domainUser = tbDomainLogin.Text.Trim();
            // A non-empty typed password that differs from the kept one wins. Otherwise the kept
            // password is used, so a form whose password box comes back empty can still be tested.
            string domainPass = (!string.IsNullOrEmpty(tbDomainPass.Text) && tbDomainPass.Text != tempDPass) ? tbDomainPass.Text : tempDPass;
            DirectorySearcher deSearch = null;
            if (!string.IsNullOrEmpty(domainName) && !string.IsNullOrEmpty(domainUser) && !string.IsNullOrEmpty(domainPass))
            {
                // If the searcher cannot be created (null), no result message is set at all.
                deSearch = PasswordNotifier.CreateDirectorySearcherWithFilter(domainName, domainUser, domainPass, "(&(objectCategory=Person)(objectClass=user))");
                if (deSearch != null)
                {
                    try
                    {
                        // When no user matches, FindOne returns null and GetDirectoryEntry throws;
                        // the catch below then reports that as a failure with the exception
                        // message.
                        var searchResult = deSearch.FindOne();
                        var de = searchResult.GetDirectoryEntry();
                        lbTestDConnectionResult.ForeColor = Color.Green;
                        lbTestDConnectionResult.Text = ResourceHelper.GetLocalizedString("Success");
                        lbTestDConnectionResult.Visible = true;
                    }
                    catch (Exception ex)
                    {
                        lbTestDConnectionResult.ForeColor = Color.Red;
                        lbTestDConnectionResult.Text = string.Format(ResourceHelper.GetLocalizedString("FailedWithErrorMessage"), ex.Message);
                        lbTestDConnectionResult.Visible = true;
                    }
                }
            }
            else
            {
                lbTestDConnectionResult.ForeColor = Color.Red;
                lbTestDConnectionResult.Text = ResourceHelper.GetLocalizedString("FailedNoConnectionSettings");
                lbTestDConnectionResult.Visible = true;
            }
            // The password just used is kept, whether or not the test succeeded, so a later Save
            // without retyping still has it.
            tempDPass = domainPass;
        }

        /// <summary>
        /// Sends a test message to the current user's e-mail address. Nothing happens when there is
        /// no current user.
        /// </summary>
        void btnTestEmail_Click(object sender, EventArgs e)
        {
            SPUser cUser = SPContext.Current.Web.CurrentUser;
            if (cUser != null)
            {
                string TestMessageError = string.Empty;
                string TestMail = cUser.Email;
                bool isSent = false;
                try
                {
                    // Value "0" means the site's own outgoing mail via EmailSender.SendEmail. Any
                    // other value sends through the custom server fields on the form.
                    if (rblSMTPType.SelectedValue == "0")
                    {
                        isSent = EmailSender.SendEmail(SPContext.Current.Web, TestMail, ResourceHelper.GetLocalizedString("TestMessageSubject"), ResourceHelper.GetLocalizedString("TestMessage"), null, out TestMessageError);
                    }
                    else
                    {
                        // Chooses the password the same way as the directory test, but the chosen
                        // value is not kept back into tempPass.
                        string tPass = !string.IsNullOrEmpty(tbPassword.Text) && tbPassword.Text != tempPass ? tbPassword.Text : tempPass;
                        // int.Parse of the port or the secure-connection choice throws on an empty
                        // or non-numeric value. The catch below then shows that error as a failed
                        // send.
                        isSent = EmailSender.SendSmtpEmail(TestMail, ResourceHelper.GetLocalizedString("TestMessageSubject"), ResourceHelper.GetLocalizedString("TestMessage"), null, tbServerName.Text, int.Parse(tbPort.Text), tbLogin.Text, tPass, int.Parse(rblSCType.SelectedValue), tbFromName.Text, tbFromEmail.Text, out TestMessageError);
                    }
                    if (!isSent)
                    {
                        lbTestMessage.ForeColor = Color.Red;
                        lbTestMessage.Text = string.Format(ResourceHelper.GetLocalizedString("FailedTestMessageSent"), TestMessageError);
                        lbTestMessage.Visible = true;
                    }
                    else
                    {
                        lbTestMessage.ForeColor = Color.Green;
                        lbTestMessage.Text = ResourceHelper.GetLocalizedString("SuccessTestMessageSent");
                        lbTestMessage.Visible = true;
                    }
                }
                catch (Exception ex)
                {
                    // The full exception goes to the diagnostic trace; the user sees only its
                    // message.
                    TraceWriter.WriteDiagnosticTrace(ex.ToString());
                    lbTestMessage.ForeColor = Color.Red;
                    lbTestMessage.Text = string.Format(ResourceHelper.GetLocalizedString("FailedTestMessageSent"), ex.Message);
                    lbTestMessage.Visible = true;
                }
            }
        }

        void btnSave_Click(object sender, EventArgs e)
        {
            SaveSettings();
            // Redirect with endResponse true ends the request here, so nothing after SaveSettings
            // runs on this page.
            Response.Redirect(SPContext.Current.Site.Url + "/_layouts/settings.aspx", true);
        }

        /// <summary>
        /// Shows the custom server panel for any choice except "0".
        /// </summary>
        void rblSMTPType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (rblSMTPType.SelectedValue == "0")
            {
                pnCustomSMTP.Visible = false;
            }
            else
            {
                pnCustomSMTP.Visible = true;
            }
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            Response.Redirect(SPContext.Current.Site.Url + "/_layouts/settings.aspx", true);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Users who are not site collection administrators get only the rights message. The
            // method returns before base.OnLoad, so the rest of the load for this control is
            // skipped.
            if (SPContext.Current.Web.CurrentUser == null || (SPContext.Current.Web.CurrentUser != null && !SPContext.Current.Web.CurrentUser.IsSiteAdmin))
            {
                pnMain.Visible = false;
                lbRightsMessage.Visible = true;
                lbRightsMessage.ForeColor = Color.Red;
                lbRightsMessage.Text = ResourceHelper.GetLocalizedString("RightsMessage");
                return;
            }
            else
            {
                // Settings are loaded only on the first request. On postbacks, the posted control
                // values are left as the user entered them.
                if (!IsPostBack)
                {
                    LoadSettings();
                }
            }
            base.OnLoad(e);
        }

        /// <summary>
        /// Puts the resource strings into labels and buttons. The markup must give rblSMTPType at
        /// least two items and rblSCType at least three, or the item indexes here throw.
        /// </summary>
        private void Localize()
        {
            btnCancel.Text = btnCancel2.Text = ResourceHelper.GetLocalizedString("Cancel");
            btnSave.Text = btnSave2.Text = ResourceHelper.GetLocalizedString("Save");
            btnTestEmail.Text = ResourceHelper.GetLocalizedString("SendTestEmail");
            btnTestDConnection.Text = ResourceHelper.GetLocalizedString("TestConnection");

            ltDomainSettings.Text = ResourceHelper.GetLocalizedString("DomainSettings");
            ltDomainName.Text = ResourceHelper.GetLocalizedString("DomainName");
            ltDomainLogin.Text = ResourceHelper.GetLocalizedString("DomainLogin");
            ltDomainPass.Text = ResourceHelper.GetLocalizedString("DomainPass");

            ltSMTPSettings.Text = ResourceHelper.GetLocalizedString("SMTPSettings");
            rblSMTPType.Items[0].Text = ResourceHelper.GetLocalizedString("SMTPDefault");
            rblSMTPType.Items[1].Text = ResourceHelper.GetLocalizedString("SMTPCustom");
            ltSMTPServer.Text = ResourceHelper.GetLocalizedString("SMTPServer");
            ltSMTPPort.Text = ResourceHelper.GetLocalizedString("SMTPPort");
            ltSMTPLogin.Text = ResourceHelper.GetLocalizedString("SMTPLogin");
            ltSMTPPass.Text = ResourceHelper.GetLocalizedString("SMTPPass");
            ltSecureConnection.Text = ResourceHelper.GetLocalizedString("SMTPSecureConnection");
            rblSCType.Items[0].Text = ResourceHelper.GetLocalizedString("No");
            rblSCType.Items[1].Text = ResourceHelper.GetLocalizedString("SSL");
            rblSCType.Items[2].Text = ResourceHelper.GetLocalizedString("TLS");
            ltFromName.Text = ResourceHelper.GetLocalizedString("FromName");
            ltFromEmail.Text = ResourceHelper.GetLocalizedString("FromEmail");

            ltNotificationSchedule.Text = ResourceHelper.GetLocalizedString("NotificationSchedule");
            ltFirstNotification.Text = ResourceHelper.GetLocalizedString("FirstNotification");
            ltSecondNotification.Text = ResourceHelper.GetLocalizedString("SecondNotification");
            ltDailyNotification.Text = ResourceHelper.GetLocalizedString("DailyNotification");
            ltPreferableSendingTime.Text = ResourceHelper.GetLocalizedString("PreferableSendingTime");
            ltExcludedUsers.Text = ResourceHelper.GetLocalizedString("ExcludedUsers");

            ltEmailMessageTemplate.Text = ResourceHelper.GetLocalizedString("EmailMessagetemplate");
            ltSubject.Text = ResourceHelper.GetLocalizedString("Subject");
            ltMessage.Text = ResourceHelper.GetLocalizedString("Message");
            ltInsertTagsMessage.Text = ResourceHelper.GetLocalizedString("InsertTagsMessage");
            ltMessageDateFormat.Text = ResourceHelper.GetLocalizedString("MessageDateFormat");
            hlMessageDateFormat.Text = ResourceHelper.GetLocalizedString("SeeExamples");
            ltSendCopyMessage.Text = ResourceHelper.GetLocalizedString("SendCopyMessage");
            ltEmails.Text = ResourceHelper.GetLocalizedString("Emails");
            ltEnableClientSideNotifications.Text = ResourceHelper.GetLocalizedString("EnableClientSideNotification");
        }

        #endregion

        #region Control Methods

        /// <summary>
        /// Copies each stored setting that is present into its control. Stored passwords go only
        /// into tempPass and tempDPass, never into the password boxes. Keys that are absent leave
        /// the markup defaults.
        /// </summary>
        private void LoadSettings()
        {
            var predicate = PassExpirationHelper.LoadSettings(Guid.Empty);
            if (predicate != null)
            {
                #region From
                if (predicate.ContainsKey("VSMTPType"))
                {
                    rblSMTPType.SelectedValue = predicate["VSMTPType"].ToString();
                }

                // With site mail selected, the custom server fields are blanked and hidden.
                if (rblSMTPType.SelectedValue == "0")
                {
                    pnCustomSMTP.Visible = false;
                    tbServerName.Text = tbLogin.Text = tbPort.Text = tbPassword.Text = tbFromName.Text = tbFromEmail.Text = string.Empty;
                }
                else
                {
                    pnCustomSMTP.Visible = true;
                    if (predicate.ContainsKey("VSMTPServer"))
                    {
                        tbServerName.Text = (string)predicate["VSMTPServer"];
                    }
                    // Convert.ToInt32 accepts the stored port whether it was kept as a number or a
                    // numeric string.
                    if (predicate.ContainsKey("VSMTPPort"))
                    {
                        tbPort.Text = Convert.ToInt32(predicate["VSMTPPort"]).ToString();
                    }
                    if (predicate.ContainsKey("VSMTPLogin"))
                    {
                        tbLogin.Text = (string)predicate["VSMTPLogin"];
                    }
                    if (predicate.ContainsKey("VSMTPPass"))
                    {
                        tempPass = (string)predicate["VSMTPPass"];
                    }
                    if (predicate.ContainsKey("VSMTPSCType"))
                    {
                        rblSCType.SelectedValue = Convert.ToInt32(predicate["VSMTPSCType"]).ToString();
                    }
                    if (predicate.ContainsKey("VSMTPFromName"))
                    {
                        tbFromName.Text = (string)predicate["VSMTPFromName"];
                    }
                    if (predicate.ContainsKey("VSMTPFromEmail"))
                    {
                        tbFromEmail.Text = (string)predicate["VSMTPFromEmail"];
                    }
                }

                if (predicate.ContainsKey("VDServer"))
                {
                    tbDomainName.Text = (string)predicate["VDServer"];
                }
                if (predicate.ContainsKey("VDLogin"))
                {
                    tbDomainLogin.Text = (string)predicate["VDLogin"];
                }
                if (predicate.ContainsKey("VDPass"))
                {
                    tempDPass = (string)predicate["VDPass"];
                }

                if (predicate.ContainsKey("VFirstNoticationDays"))
                {
                    // The day count is both shown and remembered, so SaveSettings can later detect
                    // whether it was changed.
                    tbFirstNotificationDays.Text = Convert.ToInt32(predicate["VFirstNoticationDays"]).ToString();
                    tempFirstNoticationDays = Convert.ToInt32(predicate["VFirstNoticationDays"]);
                }

                if (predicate.ContainsKey("VSecondNoticationDays"))
                {
                    // A stored value of 0 or below shows as an empty box; the raw value, for
                    // example -1, is still remembered.
                    tbSecondNotificationDays.Text = Convert.ToInt32(predicate["VSecondNoticationDays"]) > 0 ? Convert.ToInt32(predicate["VSecondNoticationDays"]).ToString() : "";
                    tempSecondNoticationDays = Convert.ToInt32(predicate["VSecondNoticationDays"]);
                }

                if (predicate.ContainsKey("VDailyNoticationDays"))
                {
                    tbDailyNotificationDays.Text = Convert.ToInt32(predicate["VDailyNoticationDays"]) > 0 ? Convert.ToInt32(predicate["VDailyNoticationDays"]).ToString() : "";
                    tempDailyNoticationDays = Convert.ToInt32(predicate["VDailyNoticationDays"]);
                }

                if (predicate.ContainsKey("VPreferableSendingTime"))
                {
                    // Expected as "hour:minute", for example "7:30". Each part is selected only if
                    // the matching dropdown has an item with that exact value. A value without a
                    // second part is ignored.
                    string pst = (string)predicate["VPreferableSendingTime"];
                    if (!string.IsNullOrEmpty(pst))
                    {
                        string[] parts = pst.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts != null && parts.Length > 1)
                        {
                            if (ddlPNH.Items.FindByValue(parts[0]) != null)
                            {
                                ddlPNH.SelectedValue = parts[0];
                            }

                            if (ddlPNM.Items.FindByValue(parts[1]) != null)
                            {
                                ddlPNM.SelectedValue = parts[1];
                            }
                        }
                    }
                }

                if (predicate.ContainsKey("VExcludeUsersGroups"))
                {
                    // Semicolon-separated picker keys, the same format SaveSettings writes. Each
                    // key is resolved again through the picker, and keys that no longer resolve
                    // are dropped.
                    string estr = (string)predicate["VExcludeUsersGroups"];
                    if (!string.IsNullOrEmpty(estr))
                    {
                        ArrayList checkedUsers = new ArrayList();
                        string[] users_group = estr.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        if (users_group != null && users_group.Length > 0)
                        {
                            foreach (string user_group in users_group)
                            {
                                PickerEntity pe = new PickerEntity();
                                pe.Key = user_group;
                                pe = peExcludeUsersGroups.ValidateEntity(pe);
                                if (pe.IsResolved)
                                {
                                    checkedUsers.Add(pe);
                                }
                            }
                            peExcludeUsersGroups.UpdateEntities(checkedUsers);
                        }
                    }
                }

                if (predicate.ContainsKey("VEmailSubject"))
                {
                    tbEmailSubject.Text = (string)predicate["VEmailSubject"];
                }

                if (predicate.ContainsKey("VEmailBody"))
                {
                    ckEditor.Text = (string)predicate["VEmailBody"];
                }

                if (predicate.ContainsKey("VCopyType"))
                {
                    rblEmailCopyOptions.SelectedValue = (string)predicate["VCopyType"];
                }

                if (predicate.ContainsKey("VCopyEmails"))
                {
                    tbEmailCopyAddressess.Text = (string)predicate["VCopyEmails"];
                }

                if (predicate.ContainsKey("VECSN"))
                {
                    cbEnableClientSideNotifications.Checked = (bool)predicate["VECSN"];
                }

                if (predicate.ContainsKey("VMessageDateFormat"))
                {
                    tbMessageDateFormat.Text = (string)predicate["VMessageDateFormat"];
                }

                #endregion
            }
            else
            {
                // With no stored settings at all, site mail is preselected and the custom server
                // panel hidden.
                rblSMTPType.SelectedValue = "0";
                pnCustomSMTP.Visible = false;
            }
        }

        /// <summary>
        /// Gathers the form into one PassExpirationHelper.SaveSettings call. When a notice day
        /// count differs from the loaded value, the stored next sending times are also cleared.
        /// </summary>
        private void SaveSettings()
        {
            // These locals shadow the view-state properties of the same names. The properties are
            // reached through this and hold the values loaded from storage.
            int tempFirstNoticationDays = 10;
            int tempSecondNoticationDays = -1;
            int tempDailyNoticationDays = -1;

            int intval = -1;
            bool IsNeedScanning = false;
            // An empty or non-numeric box keeps the default and is not counted as a change. A
            // number of 0 or below also falls back to the default. Example: loaded 10, typed 14,
            // saves 14 and sets IsNeedScanning; typed 0 saves 10 and sets nothing.
            if (int.TryParse(tbFirstNotificationDays.Text.Trim(), out intval))
            {
                if (intval > 0)
                {
                    tempFirstNoticationDays = intval;
                }
                if (tempFirstNoticationDays != this.tempFirstNoticationDays)
                {
                    IsNeedScanning = true;
                }
            }

            // Example for the second notice: loaded 5, typed 0, gives -1, which differs from 5, so
            // a rescan is flagged.
            if (int.TryParse(tbSecondNotificationDays.Text.Trim(), out intval))
            {
                if (intval > 0)
                {
                    tempSecondNoticationDays = intval;
                }
                if (tempSecondNoticationDays != this.tempSecondNoticationDays)
                {
                    IsNeedScanning = true;
                }
            }

            if (int.TryParse(tbDailyNotificationDays.Text.Trim(), out intval))
            {
                if (intval > 0)
                {
                    tempDailyNoticationDays = intval;
                }
                if (tempDailyNoticationDays != this.tempDailyNoticationDays)
                {
                    IsNeedScanning = true;
                }
            }

            // The resolved picker keys are joined with ';', for example "a;b", so LoadSettings can
            // split them again.
            string estr = string.Empty;
            if (peExcludeUsersGroups.ResolvedEntities != null)
            {
                for (int k = 0; k < peExcludeUsersGroups.ResolvedEntities.Count; k++)
                {
                    PickerEntity user = (PickerEntity)peExcludeUsersGroups.ResolvedEntities[k];
                    if (string.IsNullOrEmpty(estr))
                    {
                        estr = user.Key;
                    }
                    else
                    {
                        estr += ";" + user.Key;
                    }
                }
            }

            // The same typed-or-kept choice as in the test handlers, applied to both passwords.
            string smtpusepass = (!string.IsNullOrEmpty(tbPassword.Text) && tbPassword.Text != tempPass) ? tbPassword.Text : tempPass;
            string domainadminpass = (!string.IsNullOrEmpty(tbDomainPass.Text) && tbDomainPass.Text != tempDPass) ? tbDomainPass.Text : tempDPass;
            // Stored as "hour:minute" from the two dropdown values; LoadSettings splits it on ':'.
            string pnsettings = ddlPNH.SelectedValue + ":" + ddlPNM.SelectedValue;
            if (rblSMTPType.SelectedValue == "0")
            {
                // With site mail selected, type 0 is saved and every custom SMTP argument is
                // passed as 0 or null.
                PassExpirationHelper.SaveSettings(tbDomainName.Text.Trim(), tbDomainLogin.Text.Trim(), domainadminpass, 0, null, 0, null, null, 0, null, null, tempFirstNoticationDays, tempSecondNoticationDays, tempDailyNoticationDays, estr, tbEmailSubject.Text.Trim(), ckEditor.Text, ckEditor.Text, rblEmailCopyOptions.SelectedValue, tbEmailCopyAddressess.Text.Trim(), pnsettings, cbEnableClientSideNotifications.Checked, tbMessageDateFormat.Text);
            }
            else
            {
                // When the port box doesn't parse, TryParse overwrites port with 0, so the 465 set
                // first does not survive.
                int port = 465;
                int.TryParse(tbPort.Text.Trim(), out port);
                // int.Parse throws if no secure-connection option is selected; this happens before
                // anything is saved.
                PassExpirationHelper.SaveSettings(tbDomainName.Text.Trim(), tbDomainLogin.Text.Trim(), domainadminpass, 1, tbServerName.Text.Trim(), port, tbLogin.Text.Trim(), smtpusepass, int.Parse(rblSCType.SelectedValue), tbFromName.Text.Trim(), tbFromEmail.Text.Trim(), tempFirstNoticationDays, tempSecondNoticationDays, tempDailyNoticationDays, estr, tbEmailSubject.Text.Trim(), ckEditor.Text, ckEditor.Text, rblEmailCopyOptions.SelectedValue, tbEmailCopyAddressess.Text.Trim(), pnsettings, cbEnableClientSideNotifications.Checked, tbMessageDateFormat.Text);
            }

            if (IsNeedScanning)
            {
                // The SPSite is opened anew inside the elevated delegate. Objects taken from
                // SPContext keep the caller's identity, so only a new site object carries the
                // elevated rights.
                SPSecurity.CodeToRunElevated elevator = new SPSecurity.CodeToRunElevated
                (
                    delegate()
                    {
                        using (SPSite eSite = new SPSite(SPContext.Current.Site.ID))
                        {
                            using (SPWeb eWeb = eSite.OpenWeb())
                            {
                                PassExpirationHelper.ClearNextSendingTimes(eWeb);
                            }
                        }
                    }
                );
                SPSecurity.RunWithElevatedPrivileges(elevator);
            }
        }

        #endregion

        #region OnPreRender Тут які настройки в ckeditor

        /// <summary>
        /// Points the editor at its scripts under the layouts folder. It also registers a
        /// client-side InsertHTML(arg) function that inserts markup into this editor instance,
        /// named by its ClientID. Source mode is first switched to wysiwyg and focused, because
        /// insertHtml works only in that mode.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            ckEditor.BasePath = SPContext.Current.Web.Url + "/_layouts/15/PriradorPasswordExpiration/ckeditor/";

            // A new GUID key is used on every render, so the script is registered on each request
            // rather than skipped as a duplicate.
            Page.ClientScript.RegisterStartupScript(
                Page.GetType(),
                Guid.NewGuid().ToString("N"),
                string.Format(
                    @"
                    function InsertHTML(arg)
                    {{
						if(CKEDITOR.instances.{0}!=null)
						{{if(CKEDITOR.instances.{0}.mode==""wysiwyg"")
							CKEDITOR.instances.{0}.insertHtml(arg);
						  else	
							{{
							CKEDITOR.instances.{0}.setMode(""wysiwyg"");
							CKEDITOR.instances.{0}.focus();
							CKEDITOR.instances.{0}.insertHtml(arg);
							}}
						}}
                    }}",
                    ckEditor.ClientID),
                true);

            base.OnPreRender(e);
        }

        #endregion
    }
}
