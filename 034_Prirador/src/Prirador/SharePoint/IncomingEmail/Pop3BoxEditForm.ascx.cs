/*
 * Lets a user create or edit one stored POP3 or IMAP mailbox entry, test its connection, fetch its
 * IMAP folders and pull mail on demand. OnLoad binds only once: BindData fills the target-list
 * dropdown under elevated privileges, then BindForm fills in defaults or the stored entry. An
 * IsBound flag in view state stops later postbacks from rebinding over what the user typed. The
 * Id, read from the ID request value with -1 meaning add mode, decides which buttons show, whether
 * a password is required and whether Save adds or updates. The list dropdown value joins web URL
 * and list name with KeySeparator, and the handlers split it back apart.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.IncomingEmail.Net.Mail;

namespace Prirador.SharePoint.IncomingEmail
{
    /// <summary>
    /// User control whose child controls are the protected fields below; all behaviour runs in
    /// OnLoad and in the postback handlers wired in OnInit.
    /// </summary>
    public class Pop3BoxEditForm : UserControl
    {
        /// <summary>
        /// Joins a list's web URL and title into one dropdown value in Run; the same literal is
        /// used where that value is split or rebuilt, so all of them must stay equal.
        /// </summary>
        private const string KeySeparator = "^#*-*#^";
        protected TextBox tbName;
        protected CheckBox cbIsActive;
        protected TextBox tbPop3ServerHost;
        protected TextBox tbCheckPeriod;
        protected TextBox tbPop3ServerPort;
        protected DropDownList ddlSecureConnectionType;
        protected TextBox tbUserName;
        protected TextBox tbPassword;
        protected Button btnCheckSettings;
        protected Button btnReceiveEmail;
        protected Label lbResultMessage;
        protected Label lbGetAllImapFoldersResult;
        protected DropDownList ddlAvailableLists;
        protected TextBox tbLocalDiskPath;
        protected Button btnSave;
        protected RadioButton rbList;
        protected RadioButton rbPath;
        protected Button btnCancel;
        protected RequiredFieldValidator rfvName;
        protected RequiredFieldValidator rfvPop3ServerHost;
        protected RequiredFieldValidator rfvPop3ServerPort;
        protected RequiredFieldValidator rfvUserName;
        protected RequiredFieldValidator rfvPassword;
        protected RequiredFieldValidator rfvCheckPeriod;
        protected RangeValidator rvCheckPeriod;
        protected HtmlTableRow lnLabel;
        protected HtmlTableRow lnContent;
        protected HtmlTableRow ldpLabel;
        protected HtmlTableRow ldpContent;
        protected DropDownList ddlConnectionType;
        protected HtmlTableRow trImapSubscriptionsSectionLine;
        protected HtmlTableRow trImapSubscriptions;
        protected Button btnGetAllImapFolders;
        protected CheckBoxList cblIMAPSubscriptions;
        protected HtmlTableRow trAttachments;
        protected RadioButton rbSaveAttachmentNo;
        protected RadioButton rbSaveAttachmentInRoot;
        protected RadioButton rbSaveAttachmentInFolderGroupBySubject;
        protected RadioButton rbSaveAttachmentInFolderGroupBySender;
        protected RadioButton rbSaveAttachmentInFolderGroupByFileName;

        /// <summary>
        /// Returns ID of the row that is editing, or -1.
        /// </summary>
        public int Id
        {
            // Parsed from the request on every read; an absent or empty ID gives add mode, and a
            // non-numeric one makes int.Parse throw.
            get
            {
                if (!string.IsNullOrEmpty(Request["ID"]))
                {
                    return int.Parse(Request["ID"]);
                }
                return -1;
            }
        }

        /// <summary>
        /// Returns if control is bound really.
        /// </summary>
        bool IsBound
        {
            // A missing view state entry reads as false, so the first request binds; after that
            // the stored true comes back with the page's view state on each postback.
            get { return ViewState["EF_IsBound"] != null && bool.Parse(ViewState["EF_IsBound"].ToString()); }
            set { ViewState["EF_IsBound"] = value; }
        }

        /// <summary>
        /// Returns the password typed in the box; for a saved box an empty box means its stored password,
        /// which is not written into the page.
        /// </summary>
        string Password
        {
            // In edit mode an empty box makes this read the stored entry again on each call; in
            // add mode an empty box is returned as it is.
            get { return tbPassword.Text.Length == 0 && Id > 0 ? (string)PopBoxesManager.GetPopBox(Id)["Password"] : tbPassword.Text; }
        }

        #region Events

        /// <summary>
        /// Override of OnLoad event for custom setting.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Sets the upper bound to int.MaxValue, so any check period that fits an int passes
            // the range check and can later be parsed by int.Parse in btnSave_Click.
            rvCheckPeriod.MaximumValue = int.MaxValue.ToString();
            // A password is required only when adding; in edit mode a blank box keeps the stored
            // password through the Password property.
            rfvPassword.Enabled = Id < 0;
            // Result labels start hidden on every request, and only the handler that fills one
            // shows it, so an old message does not carry over to the next postback.
            lbResultMessage.Visible = false;
            lbGetAllImapFoldersResult.Visible = false;
            #region Prirador License
            // The control is hidden unless the hosting page derives from LicensePageBase and the
            // VLicense check passes; the binding below runs either way.
            if (this.Page is LicensePageBase && new VLicense().CheckLicense())
            {
                this.Visible = true;
            }
            else
            {
                this.Visible = false;
            }
            #endregion
            #region Bind data
            // BindData must run before BindForm, because BindForm selects the saved list in the
            // dropdown that BindData fills.
            if (!IsBound)
            {
                BindData();
                BindForm();
                IsBound = true;
            }
            #endregion
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Handlers are attached during Init so they are in place before ASP.NET raises
            // postback change and click events, which happens after Load.
            btnCancel.Click += btnCancel_Click;
            btnSave.Click += btnSave_Click;
            btnCheckSettings.Click += btnSettings_Check;
            btnReceiveEmail.Click += btnReceiveEmail_Click;
            rbList.CheckedChanged += changeCheckedListOrPath;
            rbPath.CheckedChanged += changeCheckedListOrPath;
            ddlConnectionType.SelectedIndexChanged += ddlConnectionType_SelectedIndexChanged;
            btnGetAllImapFolders.Click += btnGetAllImapFolders_Click;
        }

        protected void btnGetAllImapFolders_Click(object sender, EventArgs e)
        {
            // Checked folders are read before rebinding, because DataBind replaces the items and
            // drops their selection; they are checked again afterwards.
            var selectedFolders = GetCheckedItems(cblIMAPSubscriptions);
            lbGetAllImapFoldersResult.Visible = false;
            lbGetAllImapFoldersResult.Text = string.Empty;

            SecureConnectionType secureConnectionType = GetSelectedSecureConnectionType();

            try
            {
                // A non-numeric port makes int.Parse throw here; the catch below shows that as an
                // error message.
                var folders = EmailProcessor.GetImapFolders(tbPop3ServerHost.Text, Int32.Parse(tbPop3ServerPort.Text), secureConnectionType, tbUserName.Text, Password);
                cblIMAPSubscriptions.DataSource = folders;
                cblIMAPSubscriptions.DataBind();

                // check selected folders
                if (Id > 0)
                {
                    // Edit mode re-checks only the folders that were checked before, ignoring
                    // case, so checked folders the server no longer lists drop out.
                    SelectItems(cblIMAPSubscriptions, selectedFolders);
                }
                else
                {
                    // select default value for add mode
                    if (selectedFolders.Length == 0)
                        selectedFolders = new[] { "INBOX" };
                    // In add mode with nothing checked, INBOX is preselected if the server lists a
                    // folder by that name in any letter case.
                    SelectItems(cblIMAPSubscriptions, selectedFolders);
                }
            }
            catch (Exception ex)
            {
                lbGetAllImapFoldersResult.Visible = true;
                lbGetAllImapFoldersResult.ForeColor = System.Drawing.Color.Red;

                // The label renders HTML, so the message is built with bold and line-break tags.
                StringBuilder sb = new StringBuilder("<b>The following error occured:</b><br/>");
                sb.AppendFormat("{0}<br/>\r\n", ex.Message);

                lbGetAllImapFoldersResult.Text = sb.ToString();
            }
        }

        /// <summary>
        /// Returns the values of checked items in list order; an empty list or nothing checked
        /// gives an empty array, never null.
        /// </summary>
        private string[] GetCheckedItems(CheckBoxList checkBoxList)
        {
            if (checkBoxList == null)
                throw new ArgumentNullException("checkBoxList");

            var checkedItems = new List<string>();
            for(int itemIndex = 0; itemIndex < checkBoxList.Items.Count; itemIndex++)
            {
                var item = checkBoxList.Items[itemIndex];
                if (item.Selected)
                {
                    checkedItems.Add(item.Value);
                }
            }

            return checkedItems.ToArray();
        }

        private void SelectItems(CheckBoxList checkBoxList, string[] checkedItems)
        {
            if (checkBoxList == null)
                throw new ArgumentNullException("checkBoxList");
            if(checkedItems == null)
                throw new ArgumentNullException("checkedItems");

            // Only sets Selected and never clears it, so items that are already checked stay
            // checked; each item is compared with every wanted value, e.g. value Inbox matches
            // wanted INBOX.
            for(int itemIndex = 0; itemIndex < checkBoxList.Items.Count; itemIndex++)
            {
                var item = checkBoxList.Items[itemIndex];
                foreach (var checkedItem in checkedItems)
                {
                    if (String.Equals(item.Value, checkedItem, StringComparison.CurrentCultureIgnoreCase))
                        item.Selected = true;
                }
            }
        }
        
        private void ddlConnectionType_SelectedIndexChanged(object sender, EventArgs e)
        {
            ConnectionType connectionType = GetSelectedConnectionType();

            // The port switches between the POP3 default 110 and the IMAP default 143 only when it
            // still holds the other protocol's default; a custom port such as 995 is left as
            // typed.
            if (connectionType == ConnectionType.Imap)
            {
                if (tbPop3ServerPort.Text == "110")
                    tbPop3ServerPort.Text = "143";

                // The IMAP folder rows show only for IMAP, as BindForm also arranges on the first
                // load.
                trImapSubscriptions.Visible = true;
                trImapSubscriptionsSectionLine.Visible = true;
            }
            else
            {
                if (tbPop3ServerPort.Text == "143")
                    tbPop3ServerPort.Text = "110";

                trImapSubscriptions.Visible = false;
                trImapSubscriptionsSectionLine.Visible = false;
            }
        }

        void changeCheckedListOrPath(object sender, EventArgs e)
        {
            if (rbList.Checked)
            {
                ddlAvailableLists.Enabled = true;
                tbLocalDiskPath.Enabled = false;
            }
            else
            {
                ddlAvailableLists.Enabled = false;
                tbLocalDiskPath.Enabled = true;
            }
            // Writes the current password text into the rendered value attribute so the password
            // box shows it again after this postback; btnReceiveEmail_Click and btnSettings_Check
            // do the same.
            tbPassword.Attributes.Add("value", tbPassword.Text);
        }

        void btnReceiveEmail_Click(object sender, EventArgs e)
        {
            // Runs only for a saved entry; BindForm also hides this button in add mode.
            if (Id > 0)
            {
                ConnectionType connectionType = GetSelectedConnectionType();
                SecureConnectionType secureConnectionType = GetSelectedSecureConnectionType();
                // The dropdown value is web URL, separator, list name, as built in Run, so pair[0]
                // is the URL and pair[1] the list name.
                string[] pair = ddlAvailableLists.SelectedValue.Split(new string[] { "^#*-*#^" }, StringSplitOptions.None);
                // In path mode with no list value to split, two empty strings are used for URL and
                // list name, so the indexing below stays in range.
                if (pair.Length < 2 && !rbList.Checked)
                    pair = new string[] { string.Empty, string.Empty };
                EmailHistorySession session;
                if (connectionType != ConnectionType.Imap)
                {
                    // Processor type 1 means saving to a list and 2 means saving to the local
                    // path; btnSave_Click stores the same codes and BindForm reads them back.
                    session = EmailProcessor.ReceiveEmail(
                        Id,
                        tbPop3ServerHost.Text,
                        int.Parse(tbPop3ServerPort.Text),
                        secureConnectionType,
                        tbUserName.Text,
                        Password,
                        (EmailProcessorType)(rbList.Checked ? 1 : 2),
                        pair[1],
                        pair[0],
                        tbLocalDiskPath.Text,
                        GetSelectedSaveAttachmentMode());
                }
                else
                {
                    session = EmailProcessor.ReceiveEmailImap(
                        Id,
                        tbPop3ServerHost.Text,
                        int.Parse(tbPop3ServerPort.Text),
                        secureConnectionType,
                        tbUserName.Text,
                        Password,
                        (EmailProcessorType)(rbList.Checked ? 1 : 2),
                        pair[1],
                        pair[0],
                        tbLocalDiskPath.Text,
                        GetSelectedSaveAttachmentMode());
                }

                // Success needs a non-null session with no errors; otherwise each error message is
                // listed, and a null session is reported as an expired license.
                if (session != null && session.Errors.Count == 0)
                {
                    lbResultMessage.Visible = true;
                    lbResultMessage.ForeColor = System.Drawing.Color.Green;
                    lbResultMessage.Text = string.Format("Received {0} emails.", session.ReceivedEmails);
                }
                else
                {
                    lbResultMessage.Visible = true;
                    lbResultMessage.ForeColor = System.Drawing.Color.Red;
                    StringBuilder sb = new StringBuilder("<b>The following error occured:</b><br/>");
                    if (session != null)
                        foreach (Exception ex in session.Errors)
                            sb.AppendFormat("{0}<br/>\r\n", ex.Message);
                    else
                        sb.AppendLine("License expired");
                    lbResultMessage.Text = sb.ToString();
                }
                tbPassword.Attributes.Add("value", tbPassword.Text);
            }
        }

        ConnectionType GetSelectedConnectionType()
        {
            // Maps the dropdown value "0" to POP3 and "1" to IMAP; any other value falls back to
            // POP3.
            ConnectionType ret = ConnectionType.Pop3;
            switch (ddlConnectionType.SelectedValue)
            {
                case "0":
                    ret = ConnectionType.Pop3;
                    break;
                case "1":
                    ret = ConnectionType.Imap;
                    break;
            }
            return ret;
        }

        void btnSettings_Check(object sender, EventArgs e)
        {
            try
            {
                ConnectionType connectionType = GetSelectedConnectionType();
                SecureConnectionType secureConnectionType = GetSelectedSecureConnectionType();
                if (connectionType != ConnectionType.Imap)
                {
                    EmailProcessor.CheckPop3Connection(
                        tbPop3ServerHost.Text,
                        int.Parse(tbPop3ServerPort.Text),
                        secureConnectionType,
                        tbUserName.Text,
                        Password);
                }
                else
                {
                    // For IMAP, listing the folders serves as the connection test; the result is
                    // discarded and only whether the call throws matters.
                    EmailProcessor.GetImapFolders(
                        tbPop3ServerHost.Text,
                        int.Parse(tbPop3ServerPort.Text),
                        secureConnectionType,
                        tbUserName.Text,
                        Password);
                }

                lbResultMessage.Visible = true;
                lbResultMessage.ForeColor = System.Drawing.Color.Green;
                lbResultMessage.Text = "Connection was successful.";
            }
            catch (Exception ex)
            {
                lbResultMessage.Visible = true;
                lbResultMessage.ForeColor = System.Drawing.Color.Red;
                // Any failure, including a non-numeric port rejected by int.Parse, is caught and
                // shown with the exception message.
                lbResultMessage.Text = "<b>The following error occured during connection to mail server:</b><br/>" + ex.Message;
            }
            tbPassword.Attributes.Add("value", tbPassword.Text);
        }

        SecureConnectionType GetSelectedSecureConnectionType()
        {
            // The values "0", "1" and "2" map to none, SSL and TLS; anything else gives none.
            SecureConnectionType ret = SecureConnectionType.None;
            switch (ddlSecureConnectionType.SelectedValue)
            {
                case "0":
                    ret = SecureConnectionType.None;
                    break;
                case "1":
                    ret = SecureConnectionType.Ssl;
                    break;
                case "2":
                    ret = SecureConnectionType.Tls;
                    break;
            }
            return ret;
        }

        int GetSelectedSaveAttachmentMode()
        {
            // The radio buttons are tested in order and the first checked one wins; codes 0 to 4
            // match the AttachmentMode values that BindForm reads, and with none checked the
            // result is 0.
            if (rbSaveAttachmentNo.Checked)
                return 0;
            if (rbSaveAttachmentInRoot.Checked)
                return 1;
            if (rbSaveAttachmentInFolderGroupBySubject.Checked)
                return 2;
            if (rbSaveAttachmentInFolderGroupBySender.Checked)
                return 3;
            if (rbSaveAttachmentInFolderGroupByFileName.Checked)
                return 4;

            return 0;
        }

        void btnSave_Click(object sender, EventArgs e)
        {
            // Validation runs here explicitly, and the save stops if any validator fails, such as
            // a missing name or a check period outside the range set in OnLoad.
            Page.Validate();
            if (!Page.IsValid)
                return;

            var pair = ddlAvailableLists.SelectedValue.Split(new string[] { "^#*-*#^" }, StringSplitOptions.None);
            if (pair.Length < 2 && !rbList.Checked)
                pair = new string[] { string.Empty, string.Empty };
            // Checked IMAP folders are stored as one semicolon-joined string, e.g. INBOX and Sent
            // become INBOX;Sent, which BindForm splits on ';'; with none checked the string is
            // empty.
            var imapSubscriptions = String.Join(";", GetCheckedItems(cblIMAPSubscriptions));

            // Add mode stores the typed password, which its validator requires; update passes the
            // Password property, so a blank box keeps the stored password.
            if (Id < 0)
                PopBoxesManager.AddNewPopBox(
                    tbName.Text.Trim(),
                    cbIsActive.Checked,
                    int.Parse(ddlConnectionType.SelectedValue),
                    tbPop3ServerHost.Text.Trim(),
                    int.Parse(tbPop3ServerPort.Text.Trim()),
                    int.Parse(ddlSecureConnectionType.SelectedValue),
                    tbUserName.Text.Trim(),
                    tbPassword.Text,
                    rbList.Checked ? 1 : 2,
                    pair[1],
                    pair[0],
                    tbLocalDiskPath.Text,
                    int.Parse(tbCheckPeriod.Text),
                    imapSubscriptions,
                    GetSelectedSaveAttachmentMode());
            else
                PopBoxesManager.UpdatePopBox(
                    Id,
                    tbName.Text.Trim(),
                    cbIsActive.Checked,
                    int.Parse(ddlConnectionType.SelectedValue),
                    tbPop3ServerHost.Text.Trim(),
                    int.Parse(tbPop3ServerPort.Text.Trim()),
                    int.Parse(ddlSecureConnectionType.SelectedValue),
                    tbUserName.Text.Trim(),
                    Password,
                    rbList.Checked ? 1 : 2,
                    pair[1],
                    pair[0],
                    tbLocalDiskPath.Text,
                    int.Parse(tbCheckPeriod.Text),
                    imapSubscriptions,
                    GetSelectedSaveAttachmentMode());
            // Redirecting with endResponse true ends the request here and returns to the settings
            // page after the save.
            Response.Redirect(SPContext.Current.Site.Url + "/_layouts/PriradorIncomingEmail/PriradorIncomingEmailSettings.aspx", true);
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            // Leaves without saving, so nothing typed on the form is kept.
            Response.Redirect(SPContext.Current.Site.Url + "/_layouts/PriradorIncomingEmail/PriradorIncomingEmailSettings.aspx", true);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Binds page data first time only.
        /// </summary>
        void BindData()
        {
            // Run executes under SPSecurity.RunWithElevatedPrivileges, so the list lookup uses
            // elevated rights rather than the current user's.
            SPSecurity.RunWithElevatedPrivileges(Run);
        }

        /// <summary>
        /// Binds page form values.
        /// </summary>
        void BindForm()
        {
            if (Id < 0)
            {
                // Add mode defaults are POP3 port 110, a check period of 5, no Receive button and
                // hidden IMAP rows; no entry is loaded.
                tbPop3ServerPort.Text = "110";
                btnReceiveEmail.Visible = false;
                tbCheckPeriod.Text = "5";
                trImapSubscriptions.Visible = false;
                trImapSubscriptionsSectionLine.Visible = false;
                return;
            }
            else
            {
                btnReceiveEmail.Visible = true;
            }

            // If no entry exists for the Id, the form is left as it is.
            SPListItem item = PopBoxesManager.GetPopBox(Id);

            if (item != null)
            {
                // Values are copied from the entry only on the first request; on postbacks the
                // controls keep what the user entered.
                if (!IsPostBack)
                {
                    tbName.Text = item["Title"].ToString();
                    cbIsActive.Checked = (bool)item["IsActive"];
                    ConnectionType connectionType = EmailProcessor.GetConnectionType(item);
                    // Each dropdown value is selected only if an item with that value exists,
                    // since setting SelectedValue to a value not in the list throws.
                    if (ddlConnectionType.Items.FindByValue(((int)connectionType).ToString()) != null)
                    {
                        ddlConnectionType.SelectedValue = ((int)connectionType).ToString();
                    }
                    tbPop3ServerHost.Text = item["Pop3ServerHost"].ToString();
                    tbPop3ServerPort.Text = item["Pop3ServerPort"].ToString();
                    if (ddlSecureConnectionType.Items.FindByValue(item["SecureConnectionType"].ToString()) != null)
                    {
                        ddlSecureConnectionType.SelectedValue = item["SecureConnectionType"].ToString();
                    }
                    tbUserName.Text = item["UserName"].ToString();
                    tbPassword.Text = item["Password"].ToString();
                    tbCheckPeriod.Text = item["CheckPeriod"].ToString();

                    if (item["LocalDiskPath"] != null)
                    {
                        tbLocalDiskPath.Text = item["LocalDiskPath"].ToString();
                    }

                    // A processor type of "1" selects the list option; any other value selects the
                    // local path option.
                    if (item["ProcessorType"].ToString() == "1")
                    {
                        rbList.Checked = true;
                        rbPath.Checked = false;
                    }
                    else
                    {
                        rbPath.Checked = true;
                        rbList.Checked = false;
                    }

                    // Rebuilds the key format from Run to find the saved list; if that list is no
                    // longer offered, the dropdown keeps its default selection.
                    if (ddlAvailableLists.Items.FindByValue(item["WebUrl"].ToString() + "^#*-*#^" + item["ListName"].ToString()) != null)
                    {
                        ddlAvailableLists.SelectedValue = item["WebUrl"].ToString() + "^#*-*#^" + item["ListName"].ToString();
                    }

                    // Enables only the input that matches the chosen option, as
                    // changeCheckedListOrPath does on later changes.
                    if (rbList.Checked)
                    {
                        ddlAvailableLists.Enabled = true;
                        tbLocalDiskPath.Enabled = false;
                    }
                    else
                    {
                        ddlAvailableLists.Enabled = false;
                        tbLocalDiskPath.Enabled = true;
                    }

                    // The rows follow whatever type the dropdown ended up selecting, not the
                    // stored value directly.
                    var curConnectionType = GetSelectedConnectionType();
                    if (curConnectionType == ConnectionType.Imap)
                    {
                        trImapSubscriptions.Visible = true;
                        trImapSubscriptionsSectionLine.Visible = true;
                    }
                    else
                    {
                        trImapSubscriptions.Visible = false;
                        trImapSubscriptionsSectionLine.Visible = false;
                    }

                    // check selected subscription
                    var subscriptions = (String)item["ImapSubscriptions"];
                    // Only the stored folders fill the list, and all of them are checked because
                    // only checked folders are saved; the full server list appears after Get all
                    // folders, which keeps these checked.
                    if (!String.IsNullOrEmpty(subscriptions))
                    {
                        // fill list
                        cblIMAPSubscriptions.DataSource = subscriptions.Split(';');
                        cblIMAPSubscriptions.DataBind();
                        //select list
                        foreach(ListItem item2 in cblIMAPSubscriptions.Items)
                            item2.Selected = true;
                    }

                    // Attachment save mode
                    String attachmentMode = item["AttachmentMode"].ToString();

                    // All options are cleared first so that exactly one ends up checked; "0" or
                    // any unknown mode selects No.
                    rbSaveAttachmentNo.Checked = false;
                    rbSaveAttachmentInRoot.Checked = false;
                    rbSaveAttachmentInFolderGroupBySubject.Checked = false;
                    rbSaveAttachmentInFolderGroupBySender.Checked = false;
                    rbSaveAttachmentInFolderGroupByFileName.Checked = false;
                    if (attachmentMode == "1")
                    {
                        rbSaveAttachmentInRoot.Checked = true;
                    }
                    else
                    if (attachmentMode == "2")
                    {
                        rbSaveAttachmentInFolderGroupBySubject.Checked = true;
                    }
                    else
                    if (attachmentMode == "3")
                    {
                        rbSaveAttachmentInFolderGroupBySender.Checked = true;
                    }
                    else
                    if (attachmentMode == "4")
                    {
                        rbSaveAttachmentInFolderGroupByFileName.Checked = true;
                    }
                    else
                        rbSaveAttachmentNo.Checked = true;
                }
            }
        }

        /// <summary>
        /// Executes binding in elevated mode.
        /// </summary>
        void Run()
        {
            // If no lists come back, the dropdown is not bound and keeps whatever items it already
            // has.
            List<SPList> lists = PopBoxesManager.GetAllIncomingEmailEnabledLists();
            if (lists != null && lists.Count > 0)
            {
                DataTable dt = new DataTable();
                dt.Columns.Add("Key", typeof(string));
                dt.Columns.Add("ListName", typeof(string));

                DataRow dr;
                foreach (SPList list in lists)
                {
                    dr = dt.NewRow();
                    // The key joins web URL and title with KeySeparator; the handlers split it
                    // back into URL and list name.
                    dr["Key"] = list.ParentWebUrl + KeySeparator + list.Title;
                    // The display text adds the web name in parentheses when it is not empty, e.g.
                    // title Tasks in web team shows as Tasks (team).
                    dr["ListName"] = list.Title + (list.ParentWeb.Name.Length > 0 ? " (" + list.ParentWeb.Name + ")" : "");
                    dt.Rows.Add(dr);
                    dt.AcceptChanges();
                }

                ddlAvailableLists.DataSource = dt;
                ddlAvailableLists.DataValueField = "Key";
                ddlAvailableLists.DataTextField = "ListName";
                ddlAvailableLists.DataBind();
            }
        }

        #endregion
    }
}
