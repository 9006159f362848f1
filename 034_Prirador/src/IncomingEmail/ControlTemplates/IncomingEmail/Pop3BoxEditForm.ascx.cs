/*
 * An ASP.NET user control that creates or edits one stored mailbox record, which is read over POP3
 * or IMAP. The ID request value picks the mode: a missing or empty ID gives -1, which shows a
 * blank form with defaults, while a positive ID loads the stored box on the first request. The
 * handlers wired in OnInit read the form and turn dropdown values into connection and security
 * enums. They pass host, port, credentials, target and attachment mode to EmailImporter for a test
 * or an immediate receive, or to EmailBoxList to add or update. IsBound in view state makes the
 * list loading and record filling happen only once per page life.
 */
using System;
using System.Text;
using System.Collections.Generic;

using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.IncomingEmail;
using Prirador.SharePoint.IncomingEmail.Net.Mail;
using Microsoft.SharePoint;

namespace IncomingEmail.ControlTemplates.IncomingEmail
{
    public class Pop3BoxEditForm : UserControl
    {
        /// <summary>
        /// Joins a list's parent web URL and its title into one dropdown value in LoadLists and
        /// ShowCurrentPOP3Box; btnSave_Click and btnReceiveEmail_Click split on it, reading index 0
        /// as the URL and index 1 as the title.
        /// </summary>
        const string sectionSeparator = "^#*-*#^";

        #region Controls
        protected RequiredFieldValidator rfvName;
        protected TextBox tbName;
        protected CheckBox cbIsActive;
        protected DropDownList ddlConnectionType;
        protected RequiredFieldValidator rfvPop3ServerHost;
        protected TextBox tbPop3ServerHost;
        protected RequiredFieldValidator rfvPop3ServerPort;
        protected TextBox tbPop3ServerPort;
        protected DropDownList ddlSecureConnectionType;
        protected RequiredFieldValidator rfvUserName;
        protected TextBox tbUserName;
        protected RequiredFieldValidator rfvPassword;
        protected TextBox tbPassword;
        protected TextBox tbCheckPeriod;
        protected RequiredFieldValidator rfvCheckPeriod;
        protected RangeValidator rvCheckPeriod;
        protected Button btnCheckSettings;
        protected Button btnReceiveEmail;
        protected Label lbResultMessage;
        protected HtmlTableRow trImapSubscriptionsSectionLine;
        protected HtmlTableRow trImapSubscriptions;
        protected CheckBoxList cblIMAPSubscriptions;
        protected Button btnGetAllImapFolders;
        protected Label lbGetAllImapFoldersResult;
        protected RadioButton rbList;
        protected HtmlTableRow lnLabel;
        protected HtmlTableRow lnContent;
        protected DropDownList ddlAvailableLists;
        protected RadioButton rbPath;
        protected HtmlTableRow ldpLabel;
        protected HtmlTableRow ldpContent;
        protected TextBox tbLocalDiskPath;
        protected HtmlTableRow trAttachments;
        protected RadioButton rbSaveAttachmentNo;
        protected RadioButton rbSaveAttachmentInRoot;
        protected RadioButton rbSaveAttachmentInFolderGroupBySubject;
        protected RadioButton rbSaveAttachmentInFolderGroupBySender;
        protected RadioButton rbSaveAttachmentInFolderGroupByFileName;
        protected Button btnSave;
        protected Button btnCancel;
        #endregion

        #region Public properties
        /// <summary>
        /// Parsed from Request["ID"] and -1 when that value is absent or empty; int.Parse throws on
        /// non-numeric text. Checks use both Id &lt; 0 and Id &gt; 0, so an ID of 0 takes the edit
        /// path in ShowCurrentPOP3Box and btnSave_Click but not in Password or
        /// btnReceiveEmail_Click.
        /// </summary>
        public int Id
        {
            get
            {
                if(!string.IsNullOrEmpty(Request["ID"]))
                    return int.Parse(Request["ID"]);
                return -1;
            }
        }
        #endregion

        #region Private properties
        /// <summary>
        /// Kept in view state so it survives postbacks; a missing key reads as false. OnLoad sets
        /// it after the first fill, so later postbacks do not rebind the dropdown and overwrite
        /// what the user chose.
        /// </summary>
        private bool IsBound
        {
            get { return ViewState["EF_IsBound"] != null && bool.Parse(ViewState["EF_IsBound"].ToString()); }
            set { ViewState["EF_IsBound"] = value; }
        }

        /// <summary>
        /// The password typed in the box; for a saved box an empty box means its stored password,
        /// which is not written into the page.
        /// </summary>
        private string Password
        {
            // The Id > 0 guard keeps new boxes (-1) away from the lookup; for a saved box with an
            // empty field, every read of this property fetches the item again.
            get { return tbPassword.Text.Length == 0 && Id > 0 ? (string)EmailBoxList.GetBoxItemById(Id)["Password"] : tbPassword.Text; }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Runs on every request, before the postback event handlers. The result labels are hidden
        /// here, so a message shows only when the handler that runs in this same request sets it.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The range validator needs an upper bound, and Int32.MaxValue gives "2147483647", the
            // largest check period int.Parse in btnSave_Click can accept.
            rvCheckPeriod.MaximumValue = Int32.MaxValue.ToString();
            // A password is required only for new boxes, because a saved box keeps its stored
            // password when the field is left blank (see Password).
            rfvPassword.Enabled = Id < 0;
            lbResultMessage.Visible = false;
            lbGetAllImapFoldersResult.Visible = false;
			// LoadLists must run before ShowCurrentPOP3Box, since the saved target list can only
			// be selected once the dropdown holds its items.
			if (!IsBound)
			{
                LoadLists();
                ShowCurrentPOP3Box();
                IsBound = true;
			}
        }

        /// <summary>
        /// Handlers are attached in OnInit so they are in place before ASP.NET raises control
        /// events for a postback, which happens after Load.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            btnCancel.Click += btnCancel_Click;
            btnSave.Click += btnSave_Click;
            btnCheckSettings.Click += btnCheckSettings_Click;
            btnReceiveEmail.Click += btnReceiveEmail_Click;
            rbList.CheckedChanged += rbList_CheckedChanged;
            rbPath.CheckedChanged += rbPath_CheckedChanged;
            ddlConnectionType.SelectedIndexChanged += ddlConnectionType_SelectedIndexChanged;
            btnGetAllImapFolders.Click += btnGetAllImapFolders_Click;
        }

        /// <summary>
        /// Reads the current checks before rebinding, because DataBind replaces every item and
        /// would drop the selection. For a new box with nothing checked, INBOX is preselected after
        /// the folders load.
        /// </summary>
        void btnGetAllImapFolders_Click(object sender, EventArgs e)
        {
            var imapSubscriptions = GetChecked(cblIMAPSubscriptions);

            lbGetAllImapFoldersResult.Visible = false;
            lbGetAllImapFoldersResult.Text = string.Empty;

            // The security type comes from the dropdown; the Password property supplies the stored
            // password when an existing box's field is empty.
            var securityType = GetSecurityType();

            // A non-numeric port makes int.Parse throw inside this try, so it is reported through
            // the same red label as a server error.
            try
            {
                string[] folders = EmailImporter.GetImapFolderNames(tbPop3ServerHost.Text, int.Parse(tbPop3ServerPort.Text), securityType, tbUserName.Text, Password);
                cblIMAPSubscriptions.DataSource = folders;
                cblIMAPSubscriptions.DataBind();

                if (Id > 0)
                {
                    SetChecked(cblIMAPSubscriptions, imapSubscriptions);
                }
                else
                {
                    // For example, a new form with no items yet yields an empty array here, so
                    // INBOX becomes the only checked folder if the server returns it.
                    if (imapSubscriptions.Length == 0)
                        imapSubscriptions = new[] { "INBOX" };
                    SetChecked(cblIMAPSubscriptions, imapSubscriptions);
                }
            }
            catch (Exception ex)
            {
                lbGetAllImapFoldersResult.Visible = true;
                lbGetAllImapFoldersResult.ForeColor = System.Drawing.Color.Red;
                var msgBuilder = new StringBuilder("<b>The following error occured:</b><br/>");
                msgBuilder.AppendFormat("{0}<br/>\r\n", ex.Message);
                lbGetAllImapFoldersResult.Text = msgBuilder.ToString();
            }
        }

        /// <summary>
        /// Returns the Value of each selected item in list order, or an empty array when none is
        /// selected or the list has no items.
        /// </summary>
        private string[] GetChecked(CheckBoxList checkBoxList)
        {
            if (checkBoxList == null)
            {
                throw new ArgumentNullException("checkBoxList");
            }
            var listItems = new List<string>();
            for (int i = 0; i < checkBoxList.Items.Count; i++)
            {
                ListItem currentListItem = checkBoxList.Items[i];

                if (currentListItem.Selected)
                    listItems.Add(currentListItem.Value);
            }
            return listItems.ToArray();
        }

        /// <summary>
        /// Matches values case-insensitively with current-culture rules. Items are only ever set to
        /// selected, never cleared, so checks already present stay on.
        /// </summary>
        private void SetChecked(CheckBoxList checkBoxList, string[] checkedItems)
        {
            if (checkBoxList == null)
            {
                throw new ArgumentNullException("checkBoxList");
            }
            if (checkedItems == null)
            {
                throw new ArgumentNullException("checkedItems");
            }

            for (int i = 0; i < checkBoxList.Items.Count; i++)
            {
                ListItem currentListItem = checkBoxList.Items[i];

                foreach (string item in checkedItems)
                {
                    if (string.Equals(currentListItem.Value, item, StringComparison.CurrentCultureIgnoreCase))
                        currentListItem.Selected = true;
                }
            }
        }

        /// <summary>
        /// Swaps the port only while it still holds the other protocol's default, 143 to 110 when
        /// leaving IMAP and 110 to 143 when choosing IMAP. A custom port such as 993 is left as
        /// typed. The IMAP folder rows are shown only for IMAP.
        /// </summary>
        void ddlConnectionType_SelectedIndexChanged(object sender, EventArgs e)
        {
            ConnectionType connectionType = GetConnectionType();
            if (connectionType != ConnectionType.Imap)
            {
                if (tbPop3ServerPort.Text == "143")
                    tbPop3ServerPort.Text = "110";
                trImapSubscriptions.Visible = false;
                trImapSubscriptionsSectionLine.Visible = false;
            }
            else
            {
                if (tbPop3ServerPort.Text == "110")
                    tbPop3ServerPort.Text = "143";
                trImapSubscriptions.Visible = true;
                trImapSubscriptionsSectionLine.Visible = true;
            }
        }

        /// <summary>
        /// Reads rbList.Checked rather than the sender, so this and rbList_CheckedChanged give the
        /// same state whichever radio button fired.
        /// </summary>
        void rbPath_CheckedChanged(object sender, EventArgs e)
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
            // Writes the typed password into the rendered value attribute so the field still shows
            // it after this postback; btnReceiveEmail_Click and btnCheckSettings_Click do the
            // same.
            tbPassword.Attributes.Add("value", tbPassword.Text);
        }

        void rbList_CheckedChanged(object sender, EventArgs e)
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
            tbPassword.Attributes.Add("value", tbPassword.Text);
        }

        /// <summary>
        /// Acts only for saved boxes, and ShowCurrentPOP3Box hides the button for new ones. It
        /// passes the form's current values to EmailImporter together with the Id, and shows either
        /// the received count or the session's errors.
        /// </summary>
        void btnReceiveEmail_Click(object sender, EventArgs e)
        {
            if (Id > 0)
            {
                ConnectionType connectionType = GetConnectionType();
                SecureConnectionType securityType = GetSecurityType();

                // In disk-path mode, a value without the separator, such as an empty selection, is
                // replaced by two empty strings so that sections[1] and sections[0] can be read.
                var sections = ddlAvailableLists.SelectedValue.Split(new[] { sectionSeparator }, StringSplitOptions.None);
                if (sections.Length < 2 && !rbList.Checked)
                    sections = new[] { string.Empty, string.Empty };

                // Processor type 1 means save to the chosen list and 2 means the local disk path;
                // btnSave_Click stores the same codes.
                EmailHistorySession session = null;
                if (connectionType != ConnectionType.Imap)
                {
                    session = EmailImporter.SavePop3SettingsAndReceive(Id, tbPop3ServerHost.Text, int.Parse(tbPop3ServerPort.Text), securityType, tbUserName.Text,
                                                   Password, (EmailProcessorType)(rbList.Checked ? 1 : 2), sections[1],
                                                   sections[0], tbLocalDiskPath.Text, GetSaveAttachmentMode());
                }
                else
                {
                    session = EmailImporter.SaveImapSettingsAndReceive(Id, tbPop3ServerHost.Text, int.Parse(tbPop3ServerPort.Text), securityType,
                                                   tbUserName.Text, Password, (EmailProcessorType)(rbList.Checked ? 1 : 2),
                                                   sections[1], sections[0], tbLocalDiskPath.Text, GetSaveAttachmentMode());
                }

                // Success needs a non-null session with no errors. A null session shows the fixed
                // text below instead of per-error messages.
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
                    var msgBuilder = new StringBuilder("<b>The following error occured:</b><br/>");
                    if (session != null)
                    {
                        foreach (var exception in session.Errors)
                        {
                            msgBuilder.AppendFormat("{0}<br/>\r\n", exception.Message);
                        }
                    }
                    else
                    {
                        msgBuilder.AppendLine("License expired");
                    }

                    lbResultMessage.Text = msgBuilder.ToString();
                }

                tbPassword.Attributes.Add("value", tbPassword.Text);
            }
        }

        /// <summary>
        /// Maps dropdown value "0" to Pop3 and "1" to Imap; any other value, including an empty
        /// one, falls back to Pop3.
        /// </summary>
        private ConnectionType GetConnectionType()
        {
            var connectionType = ConnectionType.Pop3;
            switch (ddlConnectionType.SelectedValue)
            {
                case "0":
                    connectionType = ConnectionType.Pop3;
                    break;
                case "1":
                    connectionType = ConnectionType.Imap;
                    break;
            }
            return connectionType;
        }

        /// <summary>
        /// POP3 settings are checked with TestPop3Connection. IMAP settings are checked by listing
        /// the folders and discarding the result, so success simply means nothing threw. Port parse
        /// errors land in the same catch.
        /// </summary>
        void btnCheckSettings_Click(object sender, EventArgs e)
        {
            try
            {
                ConnectionType connectionType = GetConnectionType();
                SecureConnectionType securityType = GetSecurityType();

                if (connectionType != ConnectionType.Imap)
                {
                    EmailImporter.TestPop3Connection(tbPop3ServerHost.Text, int.Parse(tbPop3ServerPort.Text), securityType,
                                              tbUserName.Text, Password);
                }
                else
                {
                    EmailImporter.GetImapFolderNames(tbPop3ServerHost.Text, int.Parse(tbPop3ServerPort.Text), securityType,
                                              tbUserName.Text, Password);
                }
                lbResultMessage.Visible = true;
                lbResultMessage.ForeColor = System.Drawing.Color.Green;
                lbResultMessage.Text = "Connection was successful.";
            }
            catch (Exception ex)
            {
                lbResultMessage.Visible = true;
                lbResultMessage.ForeColor = System.Drawing.Color.Red;
                lbResultMessage.Text = "<b>The following error occured during connection to mail server:</b><br/>" + ex.Message;
            }

            tbPassword.Attributes.Add("value", tbPassword.Text);
        }

        /// <summary>
        /// Maps "0" to None, "1" to Ssl and "2" to Tls; any other dropdown value falls back to
        /// None.
        /// </summary>
        private SecureConnectionType GetSecurityType()
        {
            var securityType = SecureConnectionType.None;

            switch (ddlSecureConnectionType.SelectedValue)
            {
                case "0":
                    securityType = SecureConnectionType.None;
                    break;
                case "1":
                    securityType = SecureConnectionType.Ssl;
                    break;
                case "2":
                    securityType = SecureConnectionType.Tls;
                    break;
            }
            return securityType;
        }

        /// <summary>
        /// Returns the code of the first checked radio button, in order 0 to 4, and 0 when none is
        /// checked. ShowCurrentPOP3Box maps the stored AttachmentMode back with the same codes.
        /// </summary>
        private int GetSaveAttachmentMode()
        {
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

        /// <summary>
        /// Validate is called explicitly and the handler stops when any validator fails, so the
        /// int.Parse calls on port and check period below run on validated text.
        /// </summary>
        void btnSave_Click(object sender, EventArgs e)
        {
            Page.Validate();
            if (!Page.IsValid)
                return;
            
            // Same split and disk-path fallback as in btnReceiveEmail_Click; index 1 is stored as
            // the list title and index 0 as the web URL.
            var sections = ddlAvailableLists.SelectedValue.Split(new[] { sectionSeparator }, StringSplitOptions.None);
            if (sections.Length < 2 && !rbList.Checked)
                sections = new[] { string.Empty, string.Empty };

            // Checked IMAP folders are stored as one ';'-joined string, for example "INBOX;Sent",
            // which ShowCurrentPOP3Box splits on ';' again.
            var imapSubscriptionsRaw = string.Join(";", GetChecked(cblIMAPSubscriptions));

            // The connection and security types are stored as the raw integer dropdown values, not
            // through GetConnectionType or GetSecurityType.
            if (Id < 0)
            {
                // A new box stores the typed password as entered; rfvPassword is enabled for new
                // boxes, so it is not empty at this point.
                EmailBoxList.AddBox(tbName.Text.Trim(),
                                        cbIsActive.Checked,
                                        int.Parse(ddlConnectionType.SelectedValue),
                                        tbPop3ServerHost.Text.Trim(),
                                        int.Parse(tbPop3ServerPort.Text.Trim()),
                                        int.Parse(ddlSecureConnectionType.SelectedValue),
                                        tbUserName.Text.Trim(),
                                        tbPassword.Text,
                                        (rbList.Checked) ? 1 : 2,
                                        sections[1],
                                        sections[0],
                                        tbLocalDiskPath.Text,
                                        int.Parse(tbCheckPeriod.Text),
                                        imapSubscriptionsRaw,
                                        GetSaveAttachmentMode());
            }
            else
            {
                // An update passes Password, so an empty field keeps the stored password instead
                // of clearing it.
                EmailBoxList.UpdateBox(Id,
                                           tbName.Text.Trim(),
                                           cbIsActive.Checked,
                                           int.Parse(ddlConnectionType.SelectedValue),
                                           tbPop3ServerHost.Text.Trim(),
                                           int.Parse(tbPop3ServerPort.Text.Trim()),
                                           int.Parse(ddlSecureConnectionType.SelectedValue),
                                           tbUserName.Text.Trim(),
                                           Password,
                                           (rbList.Checked) ? 1 : 2,
                                           sections[1],
                                           sections[0],
                                           tbLocalDiskPath.Text,
                                           int.Parse(tbCheckPeriod.Text),
                                           imapSubscriptionsRaw,
                                           GetSaveAttachmentMode());
            }
            // Redirect with true ends the response, so nothing runs after it in this request.
            Response.Redirect(SPContext.Current.Site.Url + "/_layouts/15/PriradorIncomingEmail/PriradorIncomingEmailSettings.aspx", true);
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            Response.Redirect(SPContext.Current.Site.Url + "/_layouts/15/PriradorIncomingEmail/PriradorIncomingEmailSettings.aspx", true);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Runs under elevated privileges. Each list's key is its parent web URL plus
        /// sectionSeparator plus its title, and its display text is the title followed by the web
        /// name in parentheses when that name is not empty, for example "Mail (hr)". When no lists
        /// come back, the dropdown is left unbound.
        /// </summary>
        private void LoadLists()
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                List<SPList> resultLists = EmailBoxList.GetAccessibleLists();
                if (resultLists != null && resultLists.Count > 0)
                {
                    var dataTable = new DataTable();
                    dataTable.Columns.Add("Key", typeof(string));
                    dataTable.Columns.Add("ListName", typeof(string));
                    foreach (var list in resultLists)
                    {
                        DataRow row = dataTable.NewRow();
                        row["Key"] = list.ParentWebUrl + sectionSeparator + list.Title;
                        row["ListName"] = list.Title +
                                      ((list.ParentWeb.Name.Length > 0)
                                           ? " (" + list.ParentWeb.Name + ")" : "");
                        dataTable.Rows.Add(row);
                        dataTable.AcceptChanges();
                    }
                    ddlAvailableLists.DataSource = dataTable;
                    ddlAvailableLists.DataValueField = "Key";
                    ddlAvailableLists.DataTextField = "ListName";
                    ddlAvailableLists.DataBind();
                }
            });
        }

        /// <summary>
        /// New boxes get defaults: port 110, a check period of 5, hidden IMAP rows and no receive
        /// button. Saved boxes are filled from the stored item only on a non-postback request, so
        /// the values the user typed survive later postbacks.
        /// </summary>
        private void ShowCurrentPOP3Box()
        {
            
            if (Id < 0)
            {
                tbPop3ServerPort.Text = "110";
                btnReceiveEmail.Visible = false;
                tbCheckPeriod.Text = "5";
                trImapSubscriptions.Visible = false;
                trImapSubscriptionsSectionLine.Visible = false;
                return;
            }

            btnReceiveEmail.Visible = true;
            var resultItem = EmailBoxList.GetBoxItemById(Id);

            if (resultItem != null && !IsPostBack)
            {
                tbName.Text = resultItem["Title"].ToString();
                cbIsActive.Checked = (bool)resultItem["IsActive"];

                // Dropdown values are selected only when a matching item exists, so a stored value
                // with no matching option leaves the default selected.
                var connectionType = EmailImporter.GetConnectionType(resultItem);
                if (ddlConnectionType.Items.FindByValue(((int)connectionType).ToString()) != null)
                    ddlConnectionType.SelectedValue = ((int)connectionType).ToString();
                // Fields other than LocalDiskPath are expected to be non-null, since ToString is
                // called on them directly.
                tbPop3ServerHost.Text = resultItem["Pop3ServerHost"].ToString();
                tbPop3ServerPort.Text = resultItem["Pop3ServerPort"].ToString();
                if (ddlSecureConnectionType.Items.FindByValue(resultItem["SecureConnectionType"].ToString()) != null)
                    ddlSecureConnectionType.SelectedValue = resultItem["SecureConnectionType"].ToString();
                tbUserName.Text = resultItem["UserName"].ToString();
                tbPassword.Text = resultItem["Password"].ToString();

                tbCheckPeriod.Text = resultItem["CheckPeriod"].ToString();
                if (resultItem["LocalDiskPath"] != null)
                    tbLocalDiskPath.Text = resultItem["LocalDiskPath"].ToString();

                if (resultItem["ProcessorType"].ToString() == "1")
                {
                    rbList.Checked = true;
                    rbPath.Checked = false;
                }
                else
                {
                    rbPath.Checked = true;
                    rbList.Checked = false;
                }

                // Rebuilds the same key format LoadLists uses, so the saved web URL and list title
                // select their dropdown entry.
                if (ddlAvailableLists.Items.FindByValue(resultItem["WebUrl"].ToString() + sectionSeparator + resultItem["ListName"].ToString()) != null)
                    ddlAvailableLists.SelectedValue = resultItem["WebUrl"].ToString() + sectionSeparator + resultItem["ListName"].ToString();

                // Mirrors the radio button handlers so the enabled target control matches the
                // loaded processor type.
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

                // GetConnectionType reads the dropdown value set just above, so the IMAP rows
                // follow the stored connection type.
                if (GetConnectionType() == ConnectionType.Imap)
                {
                    trImapSubscriptions.Visible = true;
                    trImapSubscriptionsSectionLine.Visible = true;
                }
                else
                {
                    trImapSubscriptions.Visible = false;
                    trImapSubscriptionsSectionLine.Visible = false;
                }

                // Only the saved subscriptions are bound, all of them checked; the server's full
                // folder list appears only after btnGetAllImapFolders is clicked.
                var imapSubscriptionsRaw = (string)resultItem["ImapSubscriptions"];
                if (!string.IsNullOrEmpty(imapSubscriptionsRaw))
                {
                    cblIMAPSubscriptions.DataSource = imapSubscriptionsRaw.Split(';');
                    cblIMAPSubscriptions.DataBind();
                    foreach (ListItem item in cblIMAPSubscriptions.Items)
                    {
                        item.Selected = true;
                    }
                }


                // All five buttons are cleared first so exactly one ends up checked; "1" to "4"
                // pick a mode, and any other value, including "0", selects no saving.
                var attachmentMode = resultItem["AttachmentMode"].ToString();
                rbSaveAttachmentNo.Checked = false;
                rbSaveAttachmentInRoot.Checked = false;
                rbSaveAttachmentInFolderGroupBySubject.Checked = false;
                rbSaveAttachmentInFolderGroupBySender.Checked = false;
                rbSaveAttachmentInFolderGroupByFileName.Checked = false;
                if (attachmentMode == "1")
                    rbSaveAttachmentInRoot.Checked = true;
                else if (attachmentMode == "2")
                    rbSaveAttachmentInFolderGroupBySubject.Checked = true;
                else if (attachmentMode == "3")
                    rbSaveAttachmentInFolderGroupBySender.Checked = true;
                else if (attachmentMode == "4")
                    rbSaveAttachmentInFolderGroupByFileName.Checked = true;
                else
                    rbSaveAttachmentNo.Checked = true;
            }
        }

        #endregion
    }
}
