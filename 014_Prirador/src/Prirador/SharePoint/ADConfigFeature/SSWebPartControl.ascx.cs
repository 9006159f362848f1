/*
 * Renders a tabbed form in which the signed-in SharePoint user views and edits attributes of their
 * own Active Directory account, driven by the field definitions of the current fieldset.
 * CreateChildControls builds one labelled input per definition into the General, About Me, Contact
 * Information or Organization panel, naming each by prefix, fieldset and property name.
 * BindFilledControl and the save handler find the inputs again by those same IDs. Binding copies
 * directory values in once per view-state lifetime. Saving validates editable fields, writes them
 * to the user's entry, commits in one call, then rebinds. Tab choice, bound flag, user and domain
 * persist in view state across postbacks.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using System.Data;
using Microsoft.SharePoint.WebPartPages;
using System.DirectoryServices;
using Microsoft.SharePoint.Utilities;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Prirador.SharePoint.ADConfigFeature
{
    /// <summary>
    /// Wraps the controls declared in the markup (message label, tab links, panels, two pairs of
    /// buttons) and fills the four panels with inputs generated at run time. The public settings
    /// DomainName, AccountName, Password, UseDefaultProfile and CurrentFieldset need values before
    /// child controls are created, because every field lookup and directory search reads them.
    /// </summary>
    public class SSWebPartControl : System.Web.UI.UserControl
    {
        /// <summary>
        /// Shared status label. It is hidden at the start of every load, then shown in red for
        /// validation or directory errors and in green after a successful commit.
        /// </summary>
        protected Label lbMessage;
        /// <summary>
        /// Wraps the tab strip and panels. DisplayTabsPanel toggles it: it is shown on each load
        /// and hidden when reading or opening the user's directory entry fails.
        /// </summary>
        protected Panel FilterPanel;
        /// <summary>
        /// The second Save and Cancel buttons are wired to the same handlers as btnSave and
        /// btnCancel, so either pair behaves identically.
        /// </summary>
        protected Button btnSave2;
        protected Button btnCancel2;
        protected Button btnSave;
        protected Button btnCancel;
        /// <summary>
        /// Tab headers. CreateControls sets their visibility from whether their table got any rows,
        /// and OnPreRender sets their class to mark the selected one.
        /// </summary>
        protected HtmlGenericControl tabGeneral;
        protected HtmlGenericControl tabAboutMe;
        protected HtmlGenericControl tabContactInformation;
        protected HtmlGenericControl tabOrganization;
        /// <summary>
        /// Tab links. Their click handlers only store a tab name in CurrentTab, and OnPreRender
        /// turns that name into the visible panel.
        /// </summary>
        protected LinkButton lbtnGeneral;
        protected LinkButton lbtnAboutMe;
        protected LinkButton lbtnContactInformation;
        protected LinkButton lbtnOrganization;
        /// <summary>
        /// Panels that receive the generated tables. FindEditableControl searches them in the order
        /// General, About Me, Organization, Contact Information.
        /// </summary>
        protected Panel GeneralPanel;
        protected Panel AboutMePanel;
        protected Panel ContactInformationPanel;
        protected Panel OrganizationPanel;
        /// <summary>
        /// Spans holding the localized tab captions written by SetTextLabels.
        /// </summary>
        protected HtmlGenericControl spG;
        protected HtmlGenericControl spO;
        protected HtmlGenericControl spCI;
        protected HtmlGenericControl spAM;
        /// <summary>
        /// Tab keys compared in OnPreRender, DisplayTab and the fallback logic at the end of
        /// CreateControls. CreateControls passes matching literal strings to DisplayTab, so
        /// changing a value here means changing those calls too.
        /// </summary>
        private const string TabNameGeneral = "General";
        private const string TabNameAboutMe = "AboutMe";
        private const string TabNameOrganization = "Organization";
        private const string TabNameContactInformation = "ContactInformation";
        /// <summary>
        /// Separator between choices in a definition's LookupValues text. Empty pieces are dropped
        /// when the text is split.
        /// </summary>
        private const string OpenMultiValueDelimiter = "^#*-*#^";

        /// <summary>
        /// When true, ADDirectorySearch binds with the stored default login info instead of
        /// AccountName and Password. If no default login is stored, it returns no searcher.
        /// </summary>
        private bool useDefaultProfile;
        public bool UseDefaultProfile
        {
            get { return useDefaultProfile; }
            set { useDefaultProfile = value; }
        }

        /// <summary>
        /// Configured domain. It is the LDAP root when the user's own domain is unknown, and it
        /// qualifies the bind account when the user's domain differs from it.
        /// </summary>
        private string domainName;
        public string DomainName
        {
            get { return domainName; }
            set { domainName = value; }
        }

        /// <summary>
        /// Bind account used by ADDirectorySearch when the default profile is off. It is prefixed
        /// with DomainName for users from another domain.
        /// </summary>
        private string accountName;
        public string AccountName
        {
            get { return accountName; }
            set { accountName = value; }
        }

        /// <summary>
        /// Bind password paired with AccountName when the default profile is not used.
        /// </summary>
        private string password;
        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        /// <summary>
        /// Name of the field definition set to render. CreateControls replaces it with the default
        /// fieldset name when the named set has no rows, and binding and saving later in the same
        /// request then use the replaced name.
        /// </summary>
        private string fieldset;
        public string CurrentFieldset
        {
            get { return fieldset; }
            set { fieldset = value; }
        }

        /// <summary>
        /// Selected tab, kept in view state so it survives postbacks. It reads as the General tab
        /// until something has been stored.
        /// </summary>
        public string CurrentTab
        {
            get { return (ViewState["CurrentTab"] == null) ? TabNameGeneral : ViewState["CurrentTab"].ToString(); }
            set { ViewState["CurrentTab"] = value; }
        }

        /// <summary>
        /// Becomes true once OnLoad has bound the directory values. Because it lives in view state,
        /// later postbacks keep the values the browser posted instead of reloading them from the
        /// directory.
        /// </summary>
        public bool IsBound
        {
            get { return (ViewState["SS_IsBound"] != null && (bool)ViewState["SS_IsBound"]); }
            set { ViewState["SS_IsBound"] = true; }
        }

        /// <summary>
        /// Domain part of the current user's login name, cached in view state after the first
        /// successful parse. Every directory search uses it to pick the LDAP root and to decide
        /// whether the bind account needs a domain prefix.
        /// </summary>
        public string CurrentDomain
        {
            get
            {
                if (String.IsNullOrEmpty((string)ViewState["SSCurrentDomain"]))
                {
                    string userLogin = SPContext.Current.Web.CurrentUser.LoginName;
                    if (userLogin.IndexOf("|") >= 0)
                    {
                        string[] users = userLogin.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        if (users != null && users.Length > 1)
                        {
                            if (users[1].IndexOf("\\") >= 0)
                            {
                                ViewState["SSCurrentDomain"] = users[1].Substring(0, users[1].IndexOf("\\"));
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else if (userLogin.IndexOf("\\") >= 0)
                    {
                        ViewState["SSCurrentDomain"] = userLogin.Substring(0, userLogin.IndexOf("\\"));
                    }
                }
                return (string)ViewState["SSCurrentDomain"];
            }
            set { ViewState["SSCurrentDomain"] = value; }
        }

        /// <summary>
        /// Account name without its domain, cached in view state. It becomes the sAMAccountName in
        /// every directory filter and the cus parameter of image URLs.
        /// </summary>
        public string CurrentUser
        {
            get
            {
                if (String.IsNullOrEmpty((string)ViewState["SSCurrentUser"]))
                {
                    SPUser CurUser = SPContext.Current.Web.CurrentUser;
                    TraceHelper.TraceMessage("VADSS CurUser login: " + CurUser.LoginName);

                    ViewState["SSCurrentUser"] = CurUser.LoginName.Substring(CurUser.LoginName.IndexOf("\\") + 1);

                }
                return ViewState["SSCurrentUser"].ToString();
            }
            set { ViewState["SSCurrentUser"] = value; }
        }

        /// <summary>
        /// Translate labels
        /// </summary>
        private void SetTextLabels()
        {
            // Both copies of each button receive the same localized caption, and the four tab
            // spans receive theirs by resource key. This runs on every load from OnLoad.
            this.btnCancel.Text = this.btnCancel2.Text = LicenseHelper.GetLocalizedResource("CancelButton");
            this.btnSave.Text = this.btnSave2.Text = LicenseHelper.GetLocalizedResource("SaveButton");

            spAM.InnerHtml = LicenseHelper.GetLocalizedResource("AboutMe");
            spG.InnerHtml = LicenseHelper.GetLocalizedResource("General");
            spO.InnerHtml = LicenseHelper.GetLocalizedResource("Organization");
            spCI.InnerHtml = LicenseHelper.GetLocalizedResource("ContactInformation");
        }

        /// <summary>
        /// On each request this captions the controls, hides the status label and shows the tab
        /// panel. Only on the first request does it copy the directory values into the generated
        /// inputs. On postbacks the inputs keep what the browser posted, which is what the save
        /// handler reads.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // make sure we call the base class' OnLoad!
            base.OnLoad(e);

            SetTextLabels();

            // Hidden first so that a message from an earlier request does not linger. The save and
            // bind paths turn it back on.
            this.lbMessage.Visible = false;

            // Reset to visible each time. The error paths of BindFilledControl and of the save
            // handler hide it again later in the same request, because postback events run after
            // load.
            DisplayTabsPanel(true);

            // Skipped on postbacks once bound. This keeps the edits the user just posted, so
            // btnSave_Click validates what was typed rather than the directory values.
            if (!this.IsBound)
            {
                this.BindFilledControl();
                this.IsBound = true;
            }
        }

        /// <summary>
        /// Wires the handlers during init so that the postback event from a tab link or button is
        /// raised later in the lifecycle.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            this.lbtnGeneral.Click += new EventHandler(this.lbtnGeneral_Click);
            this.lbtnOrganization.Click += new EventHandler(this.lbtnOrganization_Click);
            this.lbtnAboutMe.Click += new EventHandler(this.lbtnAboutMe_Click);
            this.lbtnContactInformation.Click += new EventHandler(this.lbtnContactInformation_Click);
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.btnCancel2.Click += new EventHandler(this.btnCancel_Click);
            // Both save buttons share one handler, as do both cancel buttons.
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            this.btnSave2.Click += new EventHandler(this.btnSave_Click);
        }

        /// <summary>
        /// Sends the browser to the RedirectURL request parameter when it is present and on the
        /// same host. With no usable parameter the method returns and the page renders normally.
        /// </summary>
        private void RedirectCurrentUrl()
        {
            string redirectUrl = this.Request.Params["RedirectURL"];
            if (!String.IsNullOrWhiteSpace(redirectUrl) && IsSameHostUrl(redirectUrl))
            {
                // Passing true ends the response, so code after a successful redirect in the
                // calling handler does not run.
                Response.Redirect(redirectUrl, true);
            }
        }

        private bool IsSameHostUrl(string url)
        {
            Uri target;
            // TryCreate returns false when the value cannot form a URI, and that counts as not
            // same-host.
            if (!Uri.TryCreate(this.Request.Url, url.Trim(), out target))
            {
                return false;
            }
            return (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
                && string.Equals(target.Host, this.Request.Url.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Validates every field that is both viewable and editable, copies its value onto the
        /// user's directory entry, and commits all changes in one CommitChanges call. A validation
        /// failure writes a red message and returns before the commit, so no edits from that
        /// postback reach the directory. That return also skips the rebind and the redirect,
        /// leaving the user's input on screen.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            // Reads the same fieldset CreateControls used, so each row's control can be found by
            // the ID built from the fieldset and property name.
            DataTable fieldsTable = FieldDefinitionManager.GetFieldDefinitions(this.CurrentFieldset);
            // The account name is escaped before it enters the filter, so characters such as * or
            // parentheses match literally instead of changing the query.
            DirectorySearcher ds =
                ADDirectorySearch("(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(this.CurrentUser) + "))");

            // A null searcher means ADDirectorySearch could not set up a bind. In that case
            // nothing is saved, no message is shown and only the redirect is attempted.
            if (ds != null)
            {
                try
                {
                    // FindOne returns null when no account matches. The resulting exception is
                    // handled by the outer catch, which shows its message and hides the tab panel.
                    // Otherwise the entry is disposed when this block ends, after the commit and
                    // the rebind.
                    using (DirectoryEntry de = ds.FindOne().GetDirectoryEntry())
                    {
                        if (de != null)
                        {
                            try
                            {
                                // Fields are processed in definition order, and the first failing
                                // one stops the whole save.
                                foreach (DataRow row in fieldsTable.Rows)
                                {

                                    #region ItemFields variables

                                    string ifValue = "";

                                    #endregion
                                    // Stays empty when the row names no format or the format item
                                    // has no pattern, which turns pattern checking off for that
                                    // field.
                                    string formatRegExp = "";
                                    // The DataRow indexer gives DBNull rather than null for an
                                    // empty cell, and DBNull converts to empty text, so empty
                                    // cells end up as empty strings.
                                    if (row["FieldFormat"] != null)
                                    {
                                        ifValue = row["FieldFormat"].ToString();
                                    }
                                    if (ifValue.Length > 0)
                                    {
                                        // search ProperyField in repository
                                        SPListItem fieldFormatItem = FieldDefinitionManager.FindFieldFormat(ifValue);
                                        if (fieldFormatItem != null)
                                        {
                                            // regular expression correspond with rule
                                            if (fieldFormatItem["FieldFormatRegEx"] != null)
                                            {
                                                formatRegExp = fieldFormatItem["FieldFormatRegEx"].ToString();
                                            }
                                        }
                                    }

                                    // Each flag is true only when the column text equals
                                    // ADConfigResources.Yes exactly. Any other text, including an
                                    // empty cell, counts as no.
                                    bool allowEmptyValue = (row["AllowEmptyValues"].ToString() == ADConfigResources.Yes);
                                    bool allowMultivalue = (row["AllowMultipleValues"].ToString() == ADConfigResources.Yes);
                                    bool isLookup = (row["IsLookup"].ToString() == ADConfigResources.Yes);
                                    string lookupValue = "";
                                    if (row["LookupValues"] != null)
                                    {
                                        lookupValue = row["LookupValues"].ToString();
                                    }
                                    // int.Parse throws for non-numeric text. That exception is
                                    // caught by the handler around the loop and shown as the
                                    // message, so nothing is committed.
                                    int maxLength = 0;
                                    if (row["MaxValueLength"] != null && row["MaxValueLength"].ToString().Length > 0)
                                    {
                                        maxLength = int.Parse(row["MaxValueLength"].ToString());
                                    }

                                    // Only fields that are both viewable and editable are written.
                                    // All others keep their directory value untouched.
                                    if (row["AllowEdit"].ToString() == ADConfigResources.Yes &&
                                        row["AllowView"].ToString() == ADConfigResources.Yes)
                                    {
                                        string fieldType = string.Empty;
                                        if (row["FieldType"] != null)
                                        {
                                            fieldType = row["FieldType"].ToString();
                                        }

                                        string propertyName = row["PropertyName"].ToString();

                                        // Uses the same ID scheme as CreateControls. A field that
                                        // was not rendered, for example because it is hidden,
                                        // yields null and is skipped.
                                        Control obj = FindEditableControl("tbValue_" + this.CurrentFieldset + "_" + propertyName);

                                        if (obj != null)
                                        {
                                            // Empty, String and Integer types all render as a
                                            // TextBox, or as a DropDownList for String lookups, so
                                            // both control kinds are handled below.
                                            if (string.IsNullOrEmpty(fieldType) || fieldType == "String" ||
                                                    fieldType == "Integer")
                                            {

                                                #region String Save

                                                if (obj is TextBox)
                                                {
                                                    TextBox textBoxItem = obj as TextBox;

                                                    // Whitespace-only input counts as empty for this
                                                    // check.
                                                    if (!allowEmptyValue && textBoxItem.Text.Trim().Length == 0)
                                                    {
                                                        this.lbMessage.Visible = true;
                                                        this.lbMessage.ForeColor = System.Drawing.Color.Red;
                                                        this.lbMessage.Font.Size = FontUnit.Empty;
                                                        string pattern = "Field with name\"{0}\" at tab \"{1}\" does not allow empty values.";
                                                        lbMessage.Text = String.Format(pattern,
                                                            row["Title"].ToString(),
                                                            row["TabName"].ToString());
                                                        return;
                                                    }

                                                    // Pattern checks apply only to non-blank input.
                                                    // Emptiness was decided by the check above.
                                                    if (formatRegExp.Length > 0 && textBoxItem.Text.Trim().Length > 0)
                                                    {
                                                        // IsMatch succeeds when the pattern matches anywhere
                                                        // in the value, so a pattern without ^ and $ accepts
                                                        // input that merely contains a match.
                                                        System.Text.RegularExpressions.Regex valueRegExp = new System.Text.RegularExpressions.Regex(formatRegExp);
                                                        if (allowMultivalue)
                                                        {
                                                            // Multi-value input holds one value per line, and
                                                            // empty lines are dropped. For example, a, a blank
                                                            // line and b give the two values a and b, each
                                                            // checked separately without trimming.
                                                            string[] values = textBoxItem.Text.Split(new string[] { "\r\n" },
                                                                StringSplitOptions.RemoveEmptyEntries);
                                                            bool isValid = true;
                                                            string invalidValue = "";
                                                            if (values != null && values.Length > 0)
                                                            {
                                                                foreach (string s in values)
                                                                {
                                                                    // The first non-matching line is reported, and the
                                                                    // remaining lines are not checked.
                                                                    if (!valueRegExp.IsMatch(s))
                                                                    {
                                                                        isValid = false;
                                                                        invalidValue = s;
                                                                        break;
                                                                    }
                                                                }
                                                                if (!isValid)
                                                                {
                                                                    this.lbMessage.Visible = true;
                                                                    this.lbMessage.ForeColor = System.Drawing.Color.Red;
                                                                    this.lbMessage.Font.Size = FontUnit.Empty;
                                                                    string pattern = "Value \"{0}\" in field \"{1}\" at tab \"{2}\" does not match to input pattern which was specified in settings.";
                                                                    lbMessage.Text = String.Format(pattern,
                                                                        invalidValue,
                                                                        row["Title"].ToString(),
                                                                        row["TabName"].ToString());
                                                                    return;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // A single value is checked after trimming
                                                            // surrounding whitespace.
                                                            if (!valueRegExp.IsMatch(textBoxItem.Text.Trim()))
                                                            {
                                                                this.lbMessage.Visible = true;
                                                                this.lbMessage.ForeColor = System.Drawing.Color.Red;
                                                                this.lbMessage.Font.Size = FontUnit.Empty;
                                                                string pattern = "Value in field \"{0}\" at tab \"{1}\" does not match to input pattern which was specified in settings.";
                                                                lbMessage.Text = String.Format(pattern,
                                                                    row["Title"].ToString(),
                                                                    row["TabName"].ToString());
                                                                return;
                                                            }
                                                        }
                                                    }

                                                    #region Check number

                                                    // Each range check runs only when that bound in the
                                                    // definition parses as an int, so a blank
                                                    // MinIntValue or MaxIntValue disables that side. For
                                                    // example, with bounds 1 and 10, input 15 passes the
                                                    // minimum check and fails the maximum one. Input abc
                                                    // fails at the first configured bound with the
                                                    // not-a-number message.
                                                    if (fieldType == "Integer")
                                                    {
                                                        if (row["MinIntValue"] != null)
                                                        {
                                                            int minValue = 0;
                                                            if (int.TryParse(row["MinIntValue"].ToString(), out minValue))
                                                            {
                                                                // Empty text skips the range check, since whether
                                                                // empty input is allowed was decided earlier.
                                                                if (!String.IsNullOrEmpty(textBoxItem.Text))
                                                                {
                                                                    int checkValue = 0;
                                                                    if (int.TryParse(textBoxItem.Text.Trim(), out checkValue))
                                                                    {
                                                                        if (checkValue < minValue)
                                                                        {
                                                                            this.lbMessage.Visible = true;
                                                                            this.lbMessage.ForeColor = System.Drawing.Color.Red;
                                                                            this.lbMessage.Font.Size = FontUnit.Empty;
                                                                            string pattern = "Value in field \"{0}\" at tab \"{1}\" is less than minimum value which was specified in settings.";
                                                                            lbMessage.Text = String.Format(pattern,
                                                                                row["Title"].ToString(),
                                                                                row["TabName"].ToString());
                                                                            return;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        this.lbMessage.Visible = true;
                                                                        this.lbMessage.ForeColor = System.Drawing.Color.Red;
                                                                        this.lbMessage.Font.Size = FontUnit.Empty;
                                                                        string pattern = "Value in field \"{0}\" at tab \"{1}\" is not valid integer number.";
                                                                        lbMessage.Text = String.Format(pattern,
                                                                            row["Title"].ToString(),
                                                                            row["TabName"].ToString());
                                                                        return;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        if (row["MaxIntValue"] != null)
                                                        {
                                                            int maxValue = 0;
                                                            if (int.TryParse(row["MaxIntValue"].ToString(), out maxValue))
                                                            {
                                                                if (!String.IsNullOrEmpty(textBoxItem.Text))
                                                                {
                                                                    int checkValue = 0;
                                                                    if (int.TryParse(textBoxItem.Text.Trim(), out checkValue))
                                                                    {
                                                                        if (checkValue > maxValue)
                                                                        {
                                                                            this.lbMessage.Visible = true;
                                                                            this.lbMessage.ForeColor = System.Drawing.Color.Red;
                                                                            this.lbMessage.Font.Size = FontUnit.Empty;
                                                                            string pattern = "Value in field \"{0}\" at tab \"{1}\" is greater than maximum value which was specified in settings.";
                                                                            lbMessage.Text = String.Format(pattern,
                                                                                row["Title"].ToString(),
                                                                                row["TabName"].ToString());
                                                                            return;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        this.lbMessage.Visible = true;
                                                                        this.lbMessage.ForeColor = System.Drawing.Color.Red;
                                                                        this.lbMessage.Font.Size = FontUnit.Empty;
                                                                        string pattern = "Value in field \"{0}\" at tab \"{1}\" is not valid integer number.";
                                                                        lbMessage.Text = String.Format(pattern,
                                                                            row["Title"].ToString(),
                                                                            row["TabName"].ToString());
                                                                        return;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                    #endregion

                                                    // Contains tells whether the entry already has a
                                                    // value for the attribute. That decides between
                                                    // replacing the values and adding the first one.
                                                    if (de.Properties.Contains(propertyName))
                                                    {
                                                        // For a multi-value field the whole list is
                                                        // replaced: it is cleared, then every line is added
                                                        // back. Deleting a line in the text box therefore
                                                        // removes that value from the directory.
                                                        if (allowMultivalue)
                                                        {
                                                            // Blank input with empty values allowed clears the
                                                            // attribute. The split below then yields no lines
                                                            // and adds nothing.
                                                            if (textBoxItem.Text.Trim().Length == 0 && allowEmptyValue)
                                                            {
                                                                de.Properties[propertyName].Clear();
                                                            }
                                                            string[] values = textBoxItem.Text.Split(new string[] { "\r\n" },
                                                                StringSplitOptions.RemoveEmptyEntries);
                                                            if (values != null && values.Length > 0)
                                                            {
                                                                de.Properties[propertyName].Clear();
                                                                foreach (string s in values)
                                                                {
                                                                    de.Properties[propertyName].Add(s);
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            int numeric = 0;

                                                            // Integer text that does not parse, such as blank
                                                            // input, clears the attribute instead of storing
                                                            // text.
                                                            if (fieldType == "Integer")
                                                            {
                                                                if (int.TryParse(textBoxItem.Text.Trim(), out numeric))
                                                                {
                                                                    de.Properties[propertyName].Value = numeric;
                                                                }
                                                                else
                                                                {
                                                                    de.Properties[propertyName].Clear();
                                                                }
                                                            }
                                                            else if (String.IsNullOrEmpty(textBoxItem.Text.Trim()) && allowEmptyValue)
                                                            {
                                                                de.Properties[propertyName].Clear();
                                                            }
                                                            else
                                                            {
                                                                // The text is written as typed, without trimming, as
                                                                // the attribute's single value.
                                                                de.Properties[propertyName].Value = textBoxItem.Text;
                                                            }
                                                        }
                                                    }
                                                    else if (textBoxItem.Text.Trim().Length > 0)
                                                    {
                                                        // The attribute has no value yet, so values are
                                                        // added rather than replacing existing ones.
                                                        if (allowMultivalue)
                                                        {
                                                            string[] values = textBoxItem.Text.Split(new string[] { "\r\n" },
                                                                StringSplitOptions.RemoveEmptyEntries);
                                                            if (values != null && values.Length > 0)
                                                            {
                                                                foreach (string s in values)
                                                                {
                                                                    de.Properties[propertyName].Add(s);
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            int numeric = 0;

                                                            if (fieldType == "Integer")
                                                            {
                                                                if (int.TryParse(textBoxItem.Text.Trim(), out numeric))
                                                                {
                                                                    de.Properties[propertyName].Value = numeric;
                                                                }
                                                                else
                                                                {
                                                                    de.Properties[propertyName].Clear();
                                                                }
                                                            }
                                                            else
                                                            {
                                                                de.Properties[propertyName].Value = textBoxItem.Text;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Blank input for an attribute that has no value is
                                                        // cleared when empty values are allowed. Otherwise
                                                        // it gets the same empty-value message used
                                                        // elsewhere.
                                                        if (allowEmptyValue)
                                                        {
                                                            de.Properties[propertyName].Clear();
                                                        }
                                                        else
                                                        {
                                                            // write message about error
                                                            this.lbMessage.Visible = true;
                                                            this.lbMessage.ForeColor = System.Drawing.Color.Red;
                                                            this.lbMessage.Font.Size = FontUnit.Empty;
                                                            string pattern = "Field with name\"{0}\" at tab \"{1}\" does not allow empty values.";
                                                            lbMessage.Text = String.Format(pattern,
                                                                row["Title"].ToString(),
                                                                row["TabName"].ToString());
                                                            return;
                                                        }
                                                    }
                                                }

                                                #endregion

                                                #region DropDownList Save

                                                // Lookup fields render as a DropDownList. An empty
                                                // selected value, which is the value of the None
                                                // item inserted for optional lookups, clears the
                                                // attribute.
                                                if (obj is DropDownList)
                                                {
                                                    DropDownList ddlItem =
                                                        obj as DropDownList;
                                                    if (de.Properties.Contains(propertyName))
                                                    {

                                                        if (!String.IsNullOrEmpty(ddlItem.SelectedValue))
                                                        {
                                                            de.Properties[propertyName].Value = ddlItem.SelectedValue;
                                                        }
                                                        else
                                                        {
                                                            de.Properties[propertyName].Clear();
                                                        }
                                                    }

                                                    else if (!String.IsNullOrEmpty(ddlItem.SelectedValue))
                                                    {
                                                        de.Properties[propertyName].Add(ddlItem.SelectedValue);
                                                    }
                                                }

                                                #endregion
                                            }
                                            else if (fieldType == "Boolean")
                                            {
                                                #region Checkbox Save

                                                // The checkbox state is written as a boolean whether
                                                // or not the attribute existed, so a Boolean field
                                                // saved here always ends up with a value.
                                                if (obj is CheckBox)
                                                {
                                                    CheckBox item = obj as CheckBox;
                                                    de.Properties[propertyName].Value = item.Checked;
                                                }
                                                #endregion
                                            }
                                            else if (fieldType == "Person")
                                            {
                                                #region DropDownList Save

                                                if (obj is DropDownList)
                                                {
                                                    DropDownList ddlItem =
                                                        obj as DropDownList;
                                                    // The item with value 0 is the blank entry
                                                    // CreateControls inserts for optional person fields.
                                                    // Selecting it clears the attribute, and for
                                                    // required fields it is rejected.
                                                    if (ddlItem.SelectedValue == "0" && !allowEmptyValue)
                                                    {
                                                        // write message about error
                                                        this.lbMessage.Visible = true;
                                                        this.lbMessage.ForeColor = System.Drawing.Color.Red;
                                                        this.lbMessage.Font.Size = FontUnit.Empty;
                                                        string pattern = "Field with name\"{0}\" at tab \"{1}\" does not allow empty values.";
                                                        lbMessage.Text = String.Format(pattern,
                                                            row["Title"].ToString(),
                                                            row["TabName"].ToString());
                                                        return;
                                                    }

                                                    if (de.Properties.Contains(propertyName))
                                                    {

                                                        // Person values are the distinguished names that
                                                        // CreateControls stored as item values.
                                                        if (ddlItem.SelectedValue != "0")
                                                        {
                                                            de.Properties[propertyName].Value = ddlItem.SelectedValue;
                                                        }
                                                        else
                                                        {
                                                            de.Properties[propertyName].Clear();
                                                        }
                                                    }

                                                    else if (ddlItem.SelectedValue != "0")
                                                    {
                                                        de.Properties[propertyName].Value = ddlItem.SelectedValue;
                                                    }
                                                }

                                                #endregion
                                            }
                                            else if (fieldType == "DateTime")
                                            {
                                                #region DateTime Save

                                                if (obj is DateTimeControl)
                                                {
                                                    DateTimeControl dtItem = obj as DateTimeControl;

                                                    // IsDateEmpty reports that no date was picked. An
                                                    // empty date clears an existing attribute when
                                                    // allowed and is rejected otherwise.
                                                    if (!allowEmptyValue && dtItem.IsDateEmpty)
                                                    {
                                                        this.lbMessage.Visible = true;
                                                        this.lbMessage.ForeColor = System.Drawing.Color.Red;
                                                        this.lbMessage.Font.Size = FontUnit.Empty;
                                                        string pattern = "Field with name\"{0}\" at tab \"{1}\" does not allow empty values.";
                                                        lbMessage.Text = String.Format(pattern,
                                                            row["Title"].ToString(),
                                                            row["TabName"].ToString());
                                                        return;
                                                    }

                                                    if (de.Properties.Contains(propertyName))
                                                    {

                                                        if (allowEmptyValue && dtItem.IsDateEmpty)
                                                        {
                                                            de.Properties[propertyName].Clear();
                                                        }
                                                        else
                                                        {
                                                            de.Properties[propertyName].Value = dtItem.SelectedDate;
                                                        }
                                                    }
                                                    else if (!dtItem.IsDateEmpty)
                                                    {
                                                        de.Properties[propertyName].Value = dtItem.SelectedDate;
                                                    }
                                                }
                                                #endregion
                                            }
                                            else if (fieldType == "Image"
                                                    && obj is FileUpload)
                                            {
                                                // The companion clear-image checkbox shares the
                                                // field's suffix with a cbValue_ prefix. When it is
                                                // ticked, any upload is ignored and the attribute is
                                                // cleared.
                                                Control chfield = FindEditableControl("cbValue_" + this.CurrentFieldset + "_" + propertyName);
                                                bool isChoice = false;
                                                CheckBox checkItem = null;
                                                if (chfield != null && chfield is CheckBox)
                                                {
                                                    checkItem = chfield as CheckBox;
                                                    isChoice = checkItem.Checked;
                                                }

                                                #region Image Save
                                                FileUpload fupItem = obj as FileUpload;
                                                // PostedFile is null when nothing was sent for this
                                                // input, and the field is then left alone unless
                                                // clearing was requested.
                                                if (fupItem.PostedFile != null)
                                                {
                                                    // Only JPEG uploads are stored. The content type
                                                    // must contain jpeg or jpg and also image, so
                                                    // image/jpeg and image/pjpeg qualify, while
                                                    // image/png is ignored without a message.
                                                    if (fupItem.PostedFile.ContentType.Contains("jpeg")
                                                        || fupItem.PostedFile.ContentType.Contains("jpg"))
                                                    {
                                                        if (fupItem.PostedFile.ContentType.Contains("image") && fupItem.PostedFile.InputStream != null && !isChoice)
                                                        {
                                                            try
                                                            {
                                                                // The stream is read into a buffer sized to its
                                                                // length and stored as the attribute's binary value.
                                                                // A failure is traced, the field is left unchanged,
                                                                // and the save continues with the next field.
                                                                byte[] imageByte = new byte[fupItem.PostedFile.InputStream.Length];
                                                                fupItem.PostedFile.InputStream.Read(imageByte, 0, (int)fupItem.PostedFile.InputStream.Length);
                                                                de.Properties[propertyName].Value = imageByte;
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                TraceHelper.TraceMessage(ex.ToString());
                                                            }
                                                        }
                                                    }
                                                }
                                                // Clearing runs after the upload branch, and that
                                                // branch skips uploads while the checkbox is ticked,
                                                // so ticking always wins over a new file.
                                                if (isChoice && de.Properties.Contains(propertyName))
                                                {
                                                    de.Properties[propertyName].Clear();
                                                }
                                                #endregion
                                            }
                                        }
                                    }
                                }
                                // The attribute changes above are kept in the entry's property
                                // cache, and this call sends them all to the directory together.
                                de.CommitChanges();

                                this.lbMessage.Visible = true;
                                this.lbMessage.ForeColor = System.Drawing.Color.Green;
                                this.lbMessage.Text = LicenseHelper.GetLocalizedResource("SaveSuccessMessage");
                                this.lbMessage.Font.Size = FontUnit.Empty;
                            }
                            catch (Exception ex)
                            {
                                // A commit or conversion failure shows the exception text in red.
                                // The rebind that follows then replaces the typed values with what
                                // the directory holds.
                                this.lbMessage.Visible = true;

                                this.lbMessage.ForeColor = System.Drawing.Color.Red;
                                this.lbMessage.Text = ex.Message;

                                TraceHelper.TraceMessage("VADSS SaveClick: " + ex.ToString());
                                this.lbMessage.Font.Size = FontUnit.Empty;
                            }
                        }

                        // reload fields
                        BindFilledControl();
                    }
                }

                catch (Exception ex)
                {
                    // Reached when the account cannot be found or opened. The tab panel is hidden
                    // so that only the message remains.
                    this.lbMessage.ForeColor = System.Drawing.Color.Red;
                    this.lbMessage.Text = ex.Message;

                    TraceHelper.TraceMessage("VADSS SaveClick: " + ex.ToString());
                    this.lbMessage.Visible = true;
                    this.lbMessage.Font.Size = FontUnit.Empty;
                    DisplayTabsPanel(false);
                }
            }
            // Runs after both success and failure of the directory work, but not after a
            // validation failure, which returned earlier.
            RedirectCurrentUrl();
        }

        /// <summary>
        /// Redirects when a same-host RedirectURL is given. Otherwise the inputs are reloaded from
        /// the directory, which discards the posted edits.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            RedirectCurrentUrl();
            
            // reload fields
            BindFilledControl();
        }

        /// <summary>
        /// Tab clicks only record the choice. OnPreRender applies it after all events have run, so
        /// the clicked panel appears in the same response.
        /// </summary>
        private void lbtnContactInformation_Click(object sender, EventArgs e)
        {
            CurrentTab = TabNameContactInformation;
        }

        private void lbtnAboutMe_Click(object sender, EventArgs e)
        {
            CurrentTab = TabNameAboutMe;
        }

        private void lbtnOrganization_Click(object sender, EventArgs e)
        {
            CurrentTab = TabNameOrganization;
        }

        private void lbtnGeneral_Click(object sender, EventArgs e)
        {
            CurrentTab = TabNameGeneral;
        }

        /// <summary>
        /// Builds the dynamic inputs through CreateControls. They are recreated with the same IDs
        /// on every request so that posted values and events map back to them.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            this.CreateControls();
        }

        /// <summary>
        /// Applies CurrentTab. Every tab header's class is blanked and every panel hidden, then the
        /// matching tab gets the selected class and its panel is shown. A value that matches no tab
        /// leaves all panels hidden.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (!String.IsNullOrEmpty(CurrentTab))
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
                    case TabNameGeneral:
                        tabGeneral.Attributes["class"] = "vitro_tabs_nav_selected";
                        GeneralPanel.Visible = true;
                        break;
                    case TabNameAboutMe:
                        tabAboutMe.Attributes["class"] = "vitro_tabs_nav_selected";
                        AboutMePanel.Visible = true;
                        break;
                    case TabNameContactInformation:
                        tabContactInformation.Attributes["class"] = "vitro_tabs_nav_selected";
                        ContactInformationPanel.Visible = true;
                        break;
                    case TabNameOrganization:
                        tabOrganization.Attributes["class"] = "vitro_tabs_nav_selected";
                        OrganizationPanel.Visible = true;
                        break;
                    default:
                        break;
                } // switch (CurrentTab)
            } // if (!String.IsNullOrEmpty(CurrentTab))
            base.OnPreRender(e);

            // add LAYOUT link css file
            HtmlLink cssFileRef = new HtmlLink();
            // A link to the site's forms.css is appended to the page head on every render.
            // Page.Header is null without a server-side head element, which makes this line throw.
            cssFileRef.Attributes.Add("href", SPContext.Current.Web.Url + "/_layouts/1033/styles/forms.css");
            cssFileRef.Attributes.Add("rel", "stylesheet");
            cssFileRef.Attributes.Add("type", "text/css");
            Page.Header.Controls.Add(cssFileRef);
        }

        /// <summary>
        /// Copies the current user's directory values into the generated inputs and applies the
        /// view and edit flags. Attributes that are missing or not viewable leave inputs empty, and
        /// non-editable fields are disabled. Any exception, including the refusal for the account
        /// named system, shows its message in red and hides the tab panel. Fields bound before the
        /// exception keep their values.
        /// </summary>
        public void BindFilledControl()
        {
            if (!String.IsNullOrEmpty(CurrentUser))
            {
                DataTable fieldsTable = FieldDefinitionManager.GetFieldDefinitions(this.CurrentFieldset);

                DirectorySearcher ds =
                    ADDirectorySearch("(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(this.CurrentUser) + "))");

                if (ds != null)
                {
                    try
                    {
                        // Any casing of system stops binding with this message.
                        if (CurrentUser.ToLower() == "system")
                            throw new InvalidOperationException("It doesn't work under the system account");

                        // A null FindOne result throws here and is reported through the catch
                        // below.
                        DirectoryEntry de = ds.FindOne().GetDirectoryEntry();
                        foreach (DataRow row in fieldsTable.Rows)
                        {
                            #region ItemFields variables

                            string ifValue = "";

                            #endregion

                            if (row["FieldFormat"] != null)
                            {
                                ifValue = row["FieldFormat"].ToString();
                            }
                            if (ifValue.Length > 0)
                            {
                                // search ProperyField in repository
                                SPListItem fieldFormatItem = FieldDefinitionManager.FindFieldFormat(ifValue);
                            }

                            bool allowEmptyValue = (row["AllowEmptyValues"].ToString() == ADConfigResources.Yes);
                            bool allowMultivalue = (row["AllowMultipleValues"].ToString() == ADConfigResources.Yes);
                            bool isLookup = (row["IsLookup"].ToString() == ADConfigResources.Yes);
                            string lookupValue = "";
                            if (row["LookupValues"] != null)
                            {
                                lookupValue = row["LookupValues"].ToString();
                            }
                            int maxLength = 0;
                            if (row["MaxValueLength"] != null && row["MaxValueLength"].ToString().Length > 0)
                            {
                                maxLength = int.Parse(row["MaxValueLength"].ToString());
                            }

                            string fieldType = string.Empty;
                            if (row["FieldType"] != null)
                            {
                                fieldType = row["FieldType"].ToString();
                            }

                            // A control not rendered because its field is hidden is not found, and
                            // the row is skipped.
                            Control obj = FindEditableControl("tbValue_" + this.CurrentFieldset + "_" + row["PropertyName"].ToString());

                            if (obj != null)
                            {
                                if (string.IsNullOrEmpty(fieldType) || fieldType == "String" ||
                                        fieldType == "Integer")
                                {

                                    #region String Bind
                                    if (obj is TextBox)
                                    {
                                        TextBox textBoxItem =
                                            obj as TextBox;
                                        // Cleared first so that no earlier text remains when the
                                        // attribute is missing or not viewable.
                                        textBoxItem.Text = string.Empty;
                                        if (de.Properties.Contains(row["PropertyName"].ToString()) && row["AllowView"].ToString() == ADConfigResources.Yes)
                                        {
                                            if (allowMultivalue)
                                            {
                                                // Each value is followed by a line break, so the
                                                // values a and b become a, break, b, break. The save
                                                // handler splits on the same break and drops the
                                                // trailing empty piece.
                                                foreach (object v in de.Properties[row["PropertyName"].ToString()])
                                                {
                                                    textBoxItem.Text = textBoxItem.Text + v.ToString() + "\r\n";
                                                }
                                            }
                                            else
                                            {
                                                // Value converted to text shows the stored value.
                                                // For Integer fields that is the decimal form the
                                                // save handler parses back.
                                                textBoxItem.Text = de.Properties[row["PropertyName"].ToString()].Value.ToString();
                                            }
                                            if (row["AllowEdit"].ToString() != ADConfigResources.Yes)
                                            {
                                                textBoxItem.Enabled = false;
                                            }
                                        }
                                    }
                                    #endregion

                                    #region DropDownList Bind
                                    if (obj is DropDownList)
                                    {
                                        DropDownList ddlItem =
                                            obj as DropDownList;
                                        if (de.Properties.Contains(row["PropertyName"].ToString()) && row["AllowView"].ToString() == ADConfigResources.Yes)
                                        {
                                            // The stored value is selected only if it is one of
                                            // the list items. Otherwise the first item is
                                            // selected, which is the None entry for optional
                                            // lookups.
                                            if (ddlItem.Items.FindByValue(de.Properties[row["PropertyName"].ToString()].Value.ToString()) != null)
                                            {
                                                ddlItem.SelectedValue = de.Properties[row["PropertyName"].ToString()].Value.ToString();
                                            }
                                            else
                                            {
                                                ddlItem.SelectedIndex = 0;
                                            }

                                            if (row["AllowEdit"].ToString() != ADConfigResources.Yes)
                                            {
                                                ddlItem.Enabled = false;
                                            }
                                        }
                                        else
                                        {
                                            ddlItem.SelectedIndex = 0;
                                        }

                                    }
                                    #endregion
                                }
                                else if (fieldType == "Boolean")
                                {
                                    #region Checkbox Bind

                                    if (obj is CheckBox)
                                    {
                                        CheckBox item =
                                            obj as CheckBox;
                                        if (de.Properties.Contains(row["PropertyName"].ToString()) && row["AllowView"].ToString() == ADConfigResources.Yes)
                                        {
                                            // Boolean.Parse accepts True or False in any casing. A
                                            // stored value in any other form throws, and the catch
                                            // below stops binding the remaining fields.
                                            item.Checked = Boolean.Parse(de.Properties[row["PropertyName"].ToString()].Value.ToString());
                                            if (row["AllowEdit"].ToString() != ADConfigResources.Yes)
                                            {
                                                item.Enabled = false;
                                            }
                                        }
                                    }
                                    #endregion
                                }
                                else if (fieldType == "DateTime")
                                {
                                    #region DateTime Bind

                                    if (obj is DateTimeControl)
                                    {
                                        DateTimeControl dtItem =
                                            obj as DateTimeControl;
                                        // Cleared first so that a missing, hidden or unparsable
                                        // value shows an empty date.
                                        dtItem.ClearSelection();
                                        if (de.Properties.Contains(row["PropertyName"].ToString()) && row["AllowView"].ToString() == ADConfigResources.Yes)
                                        {
                                            DateTime validDateTime = DateTime.MinValue;
                                            // The stored value is parsed as text first with the
                                            // current culture, then with the invariant culture. If
                                            // neither parse succeeds, the control stays empty.
                                            if (DateTime.TryParse(de.Properties[row["PropertyName"].ToString()].Value.ToString(), CultureInfo.CurrentCulture, DateTimeStyles.None, out validDateTime))
                                            {
                                                // parse date using CurrentCulture
                                                dtItem.SelectedDate = validDateTime;
                                                if (dtItem.SelectedDate != validDateTime)
                                                {
                                                    dtItem.SelectedDate = validDateTime;
                                                }

                                            }
                                            else if (DateTime.TryParse(de.Properties[row["PropertyName"].ToString()].Value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out validDateTime))
                                            {
                                                // fall back to the invariant culture
                                                dtItem.SelectedDate = validDateTime;
                                                if (dtItem.SelectedDate != validDateTime)
                                                {
                                                    dtItem.SelectedDate = validDateTime;
                                                }
                                            }

                                            if (row["AllowEdit"].ToString() != ADConfigResources.Yes)
                                            {
                                                dtItem.Enabled = false;
                                            }
                                        }
                                    }
                                    #endregion
                                }
                                else if (fieldType == "Person")
                                {
                                    #region Person Bind

                                    if (obj is DropDownList)
                                    {
                                        DropDownList ddlItem =
                                            obj as DropDownList;

                                        // Unlike the lookup dropdown, a stored value missing from
                                        // the list leaves the current selection unchanged. This
                                        // control is also disabled for non-editable fields even
                                        // when the value is not viewable.
                                        if (de.Properties.Contains(row["PropertyName"].ToString()) && row["AllowView"].ToString() == ADConfigResources.Yes)
                                        {
                                            if (ddlItem.Items.FindByValue(de.Properties[row["PropertyName"].ToString()].Value.ToString()) != null)
                                            {
                                                ddlItem.SelectedValue = de.Properties[row["PropertyName"].ToString()].Value.ToString();
                                            }
                                        }
                                        else
                                        {
                                            ddlItem.SelectedIndex = 0;
                                        }

                                        if (row["AllowEdit"].ToString() != ADConfigResources.Yes)
                                        {
                                            ddlItem.Enabled = false;
                                        }
                                    }
                                    #endregion
                                }
                                else if (fieldType == "Image" && obj is FileUpload)
                                {
                                    #region Image Bind

                                    // The Image control created beside the upload box shows the
                                    // stored picture.
                                    Control imgField = FindEditableControl("imgValue_" + this.CurrentFieldset + "_" + row["PropertyName"].ToString());

                                    if (imgField != null && imgField is Image)
                                    {
                                        Image imageItem = imgField as Image;
                                        // The picture is shown only when the attribute has a
                                        // value, and hidden otherwise.
                                        if (de.Properties.Contains(row["PropertyName"].ToString()) && de.Properties[row["PropertyName"].ToString()].Value != null)
                                        {
                                            // Walks up the parent chain to the first AdWebPart and
                                            // uses its StorageKey as the web part id. Without such
                                            // a parent the id stays empty.
                                            Control parent = this.Parent;

                                            string Id = string.Empty;
                                            string url = this.Request.Url.OriginalString;

                                            while (parent != null)
                                            {
                                                if (parent is AdWebPart)
                                                {
                                                    Id = ((AdWebPart)parent).StorageKey.ToString();
                                                    break;
                                                }
                                                parent = parent.Parent;
                                            }

                                            // The picture is served by a separate layouts page. It
                                            // receives the current page URL, the web part id, the
                                            // property name and the account name as query
                                            // parameters, with wpt fixed to ss.
                                            string content = string.Format("{0}/_layouts/15/ADConfigFeature/ADImage.aspx?purl={1}&wpid={2}&pn={3}&cus={4}&wpt=ss",
                                                                SPContext.Current.Web.Url, url,
                                                                Id, row["PropertyName"].ToString(), this.CurrentUser);

                                            imageItem.Visible = true;
                                            imageItem.Attributes.Add("src", content);
                                        }
                                        else
                                        {
                                            imageItem.Visible = false;
                                        }
                                    }
                                    #endregion
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                        this.lbMessage.ForeColor = System.Drawing.Color.Red;
                        this.lbMessage.Text = ex.Message;
                        this.lbMessage.Font.Size = FontUnit.Empty;

                        this.lbMessage.Visible = true;
                        DisplayTabsPanel(false);

                        TraceHelper.TraceMessage("VADSS BindFilledControl: " + ex.ToString());

                    }
                }
            }
        }

        /// <summary>
        /// Builds one table per tab from the field definitions. Each row holds a label, an optional
        /// format description and an input whose kind comes from FieldType. Inputs get IDs made of
        /// tbValue_, fieldset and property name, which binding and saving rely on. Afterwards, tabs
        /// with no rows are hidden and CurrentTab moves to a visible tab if its own tab is hidden.
        /// </summary>
        private void CreateControls()
        {

            // get fields from DB
            DataTable fieldsTable = FieldDefinitionManager.GetFieldDefinitions(this.CurrentFieldset);

            // Falls back to the default fieldset when the configured one is missing or has no
            // rows. CurrentFieldset is changed as well, so control IDs and the later lookups in
            // binding and saving use the default name.
            if (fieldsTable == null || fieldsTable.Rows.Count == 0)
            {
                this.CurrentFieldset = ADConfigResources.DefaultFieldsetName;
                fieldsTable = FieldDefinitionManager.GetFieldDefinitions(this.CurrentFieldset);
            }
            // create HtmlControl
            HtmlTable generalTable = new HtmlTable();
            // The four tables share the same layout: padding 5, no spacing, the ms-formtable class
            // and a 610px width.
            generalTable.CellPadding = 5;
            generalTable.CellSpacing = 0;
            generalTable.Attributes.Add("class", "ms-formtable");
            generalTable.Width = "610px";

            HtmlTable aboutmeTable = new HtmlTable();
            aboutmeTable.CellPadding = 5;
            aboutmeTable.CellSpacing = 0;
            aboutmeTable.Attributes.Add("class", "ms-formtable");
            aboutmeTable.Width = "610px";

            HtmlTable ContactInfoTable = new HtmlTable();
            ContactInfoTable.CellPadding = 5;
            ContactInfoTable.CellSpacing = 0;
            ContactInfoTable.Attributes.Add("class", "ms-formtable");
            ContactInfoTable.Width = "610px";

            HtmlTable organizationTable = new HtmlTable();
            organizationTable.CellPadding = 5;
            organizationTable.CellSpacing = 0;
            organizationTable.Attributes.Add("class", "ms-formtable");
            organizationTable.Width = "610px";

            // Row and cell variables are reused across iterations, and each pass assigns new
            // objects before using them.
            HtmlTableRow tRow = null;
            HtmlTableCell tCell = null;
            HtmlTableCell tRowControlCell = null;
            foreach (DataRow fieldTableRow in fieldsTable.Rows)
            {
                #region Fields variables

                string formatName = "";
                string formatDescription = "";

                #endregion

                if (fieldTableRow["FieldFormat"] != null)
                {
                    formatName = fieldTableRow["FieldFormat"].ToString();
                }
                // Only the format's comment is used here, shown under the label. Its pattern is
                // applied when saving.
                if (formatName.Length > 0)
                {
                    // search ProperyField in repository
                    SPListItem fieldFormatItem = FieldDefinitionManager.FindFieldFormat(formatName);
                    if (fieldFormatItem != null)
                    {
                        if (fieldFormatItem["FieldFormatComment"] != null)
                        {
                            formatDescription = fieldFormatItem["FieldFormatComment"].ToString();
                        }
                    }
                }

                Image image = null;
                CheckBox checkImage = null;

                bool allowEmptyValue = (fieldTableRow["AllowEmptyValues"].ToString() == ADConfigResources.Yes);
                bool allowMultivalue = (fieldTableRow["AllowMultipleValues"].ToString() == ADConfigResources.Yes);
                bool isLookup = (fieldTableRow["IsLookup"].ToString() == ADConfigResources.Yes);
                string lookupValue = "";
                if (fieldTableRow["LookupValues"] != null)
                {
                    lookupValue = fieldTableRow["LookupValues"].ToString();
                }
                int maxLength = 0;
                if (fieldTableRow["MaxValueLength"] != null && fieldTableRow["MaxValueLength"].ToString().Length > 0)
                {
                    maxLength = int.Parse(fieldTableRow["MaxValueLength"].ToString());
                }

                string fieldType = null;
                // A blank FieldType stays null and renders like String.
                if (fieldTableRow["FieldType"] != null && !String.IsNullOrEmpty(fieldTableRow["FieldType"].ToString()))
                {
                    fieldType = fieldTableRow["FieldType"].ToString();
                }

                // Create a new HTML table row to span the entire width of the table
                tRow = new HtmlTableRow();
                // The label cell and control cell use the ms-formlabel and ms-formbody classes so
                // each row matches SharePoint form styling.
                tCell = new HtmlTableCell();
                tCell.Attributes.Add("class", "ms-formlabel");
                tRowControlCell = new HtmlTableCell();
                tRowControlCell.Attributes.Add("class", "ms-formbody");

                // render the label
                Label lbl = new Label();
                lbl.Text = fieldTableRow["Title"].ToString();
                tCell.Controls.Add(lbl);

                // render the description
                if (formatDescription.Length > 0)
                {
                    HtmlGenericControl div = new HtmlGenericControl("DIV");
                    div.Attributes.Add("class", "ms-descriptiontext");
                    div.Attributes.CssStyle.Add(HtmlTextWriterStyle.FontWeight, "normal");
                    div.InnerHtml = formatDescription;
                    tCell.Controls.Add(div);
                }

                Control webControl = null;
                // This version is passed to RenderingCompatibility on the text and dropdown
                // inputs, so those controls render as ASP.NET 3.5 did.
                Version SP15CompatibilityVersion = new Version(3, 5, 0);

                #region Control Rendering
                if (string.IsNullOrEmpty(fieldType) || fieldType == "String")
                {
                    // A String lookup becomes a dropdown of the LookupValues entries split on
                    // OpenMultiValueDelimiter, each entry used as both text and value. Two entries
                    // joined by the delimiter give two items.
                    if (isLookup)
                    {
                        DropDownList textBoxItem =
                            new DropDownList();
                        if (lookupValue.Length > 0)
                        {
                            textBoxItem.Items.Clear();
                            foreach (string his in lookupValue.Split(new string[] { OpenMultiValueDelimiter },
                                    StringSplitOptions.RemoveEmptyEntries))
                            {
                                textBoxItem.Items.Add(new ListItem(his, his));
                            }

                            // this is required by SharePoint 2013/2016 forms.css to set the entire width of the field
                            textBoxItem.Attributes.Add("class", "ms-long");
                            textBoxItem.RenderingCompatibility = SP15CompatibilityVersion;
                        }

                        if (fieldTableRow["AllowEdit"].ToString() != ADConfigResources.Yes)
                        {
                            textBoxItem.Enabled = false;
                        }

                        // For optional lookups an item with the localized None text and an empty
                        // value goes first. The save handler treats it as clearing the attribute,
                        // and the binder falls back to it when the stored value is not listed.
                        if (allowEmptyValue)
                        {
                            textBoxItem.Items.Insert(0, new ListItem(LicenseHelper.GetLocalizedResource("None"), ""));
                        }
                        webControl = textBoxItem;
                    }
                    else
                    {
                        // Free-text input. MaxLength is set only for a positive MaxValueLength,
                        // and multi-value fields become a 50-pixel multi-line box holding one
                        // value per line.
                        TextBox textBoxItem = new TextBox();
                        // this is required by SharePoint 2013/2016 forms.css to set the entire width of the field
                        textBoxItem.Attributes.Add("class", "ms-long");
                        textBoxItem.RenderingCompatibility = SP15CompatibilityVersion;

                        if (fieldTableRow["AllowEdit"].ToString() != ADConfigResources.Yes)
                        {
                            textBoxItem.Enabled = false;
                        }

                        if (maxLength > 0)
                        {
                            textBoxItem.MaxLength = maxLength;
                        }

                        if (allowMultivalue)
                        {
                            textBoxItem.TextMode = TextBoxMode.MultiLine;
                            textBoxItem.Height = Unit.Pixel(50);
                        }

                        webControl = textBoxItem;
                    }
                }
                else if (fieldType == "Integer")
                {
                    // Integer fields use a plain text box. Number and range checks happen in the
                    // save handler.
                    TextBox textBoxItem = new TextBox();
                    // this is required by SharePoint 2013/2016 forms.css to set the entire width of the field
                    textBoxItem.Attributes.Add("class", "ms-long");
                    textBoxItem.RenderingCompatibility = SP15CompatibilityVersion;

                    if (fieldTableRow["AllowEdit"].ToString() != ADConfigResources.Yes)
                    {
                        textBoxItem.Enabled = false;
                    }

                    webControl = textBoxItem;
                }
                else if (fieldType == "Boolean")
                {
                    CheckBox checkBoxItem = new CheckBox();
                    if (fieldTableRow["AllowEdit"].ToString() != ADConfigResources.Yes)
                    {
                        checkBoxItem.Enabled = false;
                    }
                    webControl = checkBoxItem;
                }
                else if (fieldType == "Person")
                {
                    DropDownList ddlItem =
                            new DropDownList();
                    // this is required by SharePoint 2013/2016 forms.css to set the entire width of the field
                    ddlItem.Attributes.Add("class", "ms-long");
                    ddlItem.RenderingCompatibility = SP15CompatibilityVersion;

                    // Person choices come from the cached string when one is stored. Otherwise
                    // each listed account is looked up in the directory.
                    if (fieldTableRow["Persons"] != null && !string.IsNullOrEmpty(fieldTableRow["Persons"].ToString()))
                    {
                        // The cache holds entries separated by #, each a display name and a
                        // distinguished name joined by ~. For example, Name~CN=Name,DC=example
                        // gives an item showing Name with the DN as its value. An entry without ~
                        // uses the whole entry as both text and value, and a malformed entry is
                        // traced and skipped.
                        if (!string.IsNullOrWhiteSpace(fieldTableRow[FieldDefinitionManager.PersonCacheKey].ToString()) &&
                                fieldTableRow[FieldDefinitionManager.PersonCacheKey].ToString() != FieldDefinitionManager.EmptyValueMarker)
                        {
                            foreach (string userLine in fieldTableRow[FieldDefinitionManager.PersonCacheKey].ToString()
                                                .Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                try
                                {
                                    string[] infPer = userLine.Split(new char[] { '~' });
                                    ddlItem.Items.Add(new ListItem(infPer.First(), infPer.Last()));
                                }
                                catch (Exception ex)
                                {
                                    TraceHelper.TraceMessage(ex.ToString());
                                }
                            }
                        }
                        else
                        {
                            string contentFormat = string.Empty;
                            // Accounts may be separated by semicolons, commas or line breaks.
                            // Errors in any single lookup are swallowed so one bad account does
                            // not stop the list.
                            string[] spUsers = fieldTableRow["Persons"].ToString()
                                                .Split(new char[] { ';', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            if (spUsers != null && spUsers.Length > 0)
                            {
                                foreach (string spUser in spUsers)
                                {
                                    try
                                    {
                                        // Each account name is escaped before it is placed in the
                                        // sAMAccountName filter.
                                        DirectorySearcher ds = ADDirectorySearch("(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(spUser) + "))");
                                        if (ds != null)
                                        {
                                            SearchResult results = ds.FindOne();
                                            if (results != null)
                                            {
                                                bool displayNameExists = false;

                                                using (DirectoryEntry de = results.GetDirectoryEntry())
                                                {
                                                    if (de != null)
                                                    {
                                                        try
                                                        {
                                                            // Accounts without a displayName are left out of
                                                            // both the list and the cache string.
                                                            displayNameExists = (de.Properties["displayName"] != null && de.Properties["displayName"].Value != null);
                                                            if (displayNameExists)
                                                            {
                                                                ddlItem.Items.Add(new ListItem(de.Properties["displayName"].Value.ToString(),
                                                                    de.Properties["distinguishedName"].Value.ToString()));
                                                                // Accumulates the same display~DN# form that the
                                                                // cache branch parses, so the next request can skip
                                                                // the directory lookups.
                                                                contentFormat = contentFormat + de.Properties["displayName"].Value.ToString() + "~" + de.Properties["distinguishedName"].Value.ToString() + "#";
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
                            // The built string is stored against the definition's ID unless the
                            // column holds the EmptyValueMarker. In that case nothing is stored
                            // and the accounts are looked up again on every request.
                            if (fieldTableRow[FieldDefinitionManager.PersonCacheKey].ToString() != FieldDefinitionManager.EmptyValueMarker)
                            {
                                FieldDefinitionManager.SetPersonCacheElevated(int.Parse(fieldTableRow["ID"].ToString()), contentFormat);
                            }

                        }
                    }
                    // Optional person fields get a blank first item with value 0, which the save
                    // handler reads as no selection.
                    if (allowEmptyValue)
                    {
                        ddlItem.Items.Insert(0, new ListItem("", "0"));
                    }

                    if (fieldTableRow["AllowEdit"].ToString() != ADConfigResources.Yes)
                    {
                        ddlItem.Enabled = false;
                    }
                    webControl = ddlItem;
                }
                else if (fieldType == "DateTime")
                {
                    DateTimeControl dtItem = new DateTimeControl();

                    // DateOnly is set only when the column has a value, and only the text 1 turns
                    // it on.
                    if (fieldTableRow["DateOnly"] != null && !string.IsNullOrEmpty(fieldTableRow["DateOnly"].ToString()))
                    {
                        dtItem.DateOnly = fieldTableRow["DateOnly"].ToString() == "1";
                    }

                    if (fieldTableRow["AllowEdit"].ToString() != ADConfigResources.Yes)
                    {
                        dtItem.Enabled = false;
                    }
                    webControl = dtItem;
                }
                else if (fieldType == "Image")
                {
                    // Image fields get three controls: the FileUpload that saves a new picture, a
                    // clear checkbox with a cbValue_ ID, and an Image with an imgValue_ ID that
                    // binding points at the stored picture.
                    checkImage = new CheckBox();
                    checkImage.Text = LicenseHelper.GetLocalizedResource("ClearImage");
                    checkImage.Checked = false;
                    checkImage.ID = "cbValue_" + this.CurrentFieldset + "_" + fieldTableRow["PropertyName"].ToString();
                    FileUpload fupFieldItem = new FileUpload();
                    if (fieldTableRow["AllowEdit"].ToString() != ADConfigResources.Yes)
                    {
                        fupFieldItem.Enabled = false;
                    }
                    webControl = fupFieldItem;

                    image = new Image();
                    image.ID = "imgValue_" + this.CurrentFieldset + "_" + fieldTableRow["PropertyName"].ToString();
                }

                #endregion

                // This ID must match the names that binding and saving pass to
                // FindEditableControl.
                webControl.ID = "tbValue_" + this.CurrentFieldset + "_" + fieldTableRow["PropertyName"].ToString();

                // Add the Field Value to the Html Table
                if (fieldTableRow["AllowView"].ToString() != ADConfigResources.No)
                {
                    // Rows are added only when AllowView is not No, so a hidden field has no
                    // control and binding and saving skip it. Saving applies the stricter test
                    // that AllowView equals Yes.
                    tRowControlCell.Controls.Add(webControl);
                    if (checkImage != null)
                    {
                        tRowControlCell.Controls.Add(new Literal() { Text = "<br/>" });
                        tRowControlCell.Controls.Add(checkImage);
                    }
                    if (image != null)
                    {
                        tRowControlCell.Controls.Add(new Literal() { Text = "<br/>" });
                        tRowControlCell.Controls.Add(image);
                    }
                    tRow.Cells.Add(tCell);
                    tRow.Cells.Add(tRowControlCell);

                    // A row goes to the table whose choice constant equals its TabName. A TabName
                    // matching none of them leaves the row out of every table.
                    if (fieldTableRow["TabName"].ToString() == ADConfigResources.ChoiceGeneral)
                    {
                        generalTable.Rows.Add(tRow);
                    }
                    if (fieldTableRow["TabName"].ToString() == ADConfigResources.ChoiceAboutMe)
                    {
                        aboutmeTable.Rows.Add(tRow);
                    }
                    if (fieldTableRow["TabName"].ToString() == ADConfigResources.ChoiceOrganization)
                    {
                        organizationTable.Rows.Add(tRow);
                    }
                    if (fieldTableRow["TabName"].ToString() == ADConfigResources.ChoiceContactInformation)
                    {
                        ContactInfoTable.Rows.Add(tRow);
                    }
                }
            }
            // A tab is shown only when its table received at least one field. Otherwise its header
            // is hidden and its panel gets no table.
            if (generalTable.Rows.Count > 0)
            {
                // add table to Panel
                GeneralPanel.Controls.Add(generalTable);
                DisplayTab("General", true);
            }
            else
            {
                DisplayTab("General", false);
            }

            if (organizationTable.Rows.Count > 0)
            {
                // add table to Panel
                OrganizationPanel.Controls.Add(organizationTable);
                DisplayTab("Organization", true);
            }
            else
            {
                DisplayTab("Organization", false);
            }

            if (ContactInfoTable.Rows.Count > 0)
            {
                // add table to Panel
                ContactInformationPanel.Controls.Add(ContactInfoTable);
                DisplayTab("ContactInformation", true);
            }
            else
            {
                DisplayTab("ContactInformation", false);
            }

            if (aboutmeTable.Rows.Count > 0)
            {
                // add table to Panel
                AboutMePanel.Controls.Add(aboutmeTable);
                DisplayTab("AboutMe", true);
            }
            else
            {
                DisplayTab("AboutMe", false);
            }
            
            // add blue delimiter
            tRow = new HtmlTableRow();
            // The section-line rows are appended after the row counts were checked, so they never
            // make an empty tab visible.
            tCell = new HtmlTableCell();
            tCell.ColSpan = 2;
            tCell.Attributes.Add("class", "ms-sectionline"); // blue delimiter
            tCell.Style.Add(HtmlTextWriterStyle.Padding, "1px 0 0");
            tRow.Controls.Add(tCell);
            generalTable.Rows.Add(tRow);

            tRow = new HtmlTableRow();
            tCell = new HtmlTableCell();
            tCell.ColSpan = 2;
            tCell.Attributes.Add("class", "ms-sectionline"); // blue delimiter
            tCell.Style.Add(HtmlTextWriterStyle.Padding, "1px 0 0");
            tRow.Controls.Add(tCell);
            aboutmeTable.Rows.Add(tRow);

            tRow = new HtmlTableRow();
            tCell = new HtmlTableCell();
            tCell.ColSpan = 2;
            tRow.Controls.Add(tCell);
            tCell.Attributes.Add("class", "ms-sectionline"); // blue delimiter
            tCell.Style.Add(HtmlTextWriterStyle.Padding, "1px 0 0");
            ContactInfoTable.Rows.Add(tRow);

            tRow = new HtmlTableRow();
            tCell = new HtmlTableCell();
            tCell.ColSpan = 2;
            tRow.Controls.Add(tCell);
            tCell.Attributes.Add("class", "ms-sectionline"); // blue delimiter
            tCell.Style.Add(HtmlTextWriterStyle.Padding, "1px 0 0");
            organizationTable.Rows.Add(tRow);

            // If the stored tab is hidden, the first visible tab in a fixed order is chosen. When
            // no tab is visible the method returns with CurrentTab unchanged, and OnPreRender
            // later shows that tab's panel, which holds no table.
            if (!tabGeneral.Visible && CurrentTab == TabNameGeneral)
            {
                if (tabAboutMe.Visible)
                {
                    CurrentTab = TabNameAboutMe;
                }
                else if (tabContactInformation.Visible)
                {
                    CurrentTab = TabNameContactInformation;
                }
                else if (tabOrganization.Visible)
                {
                    CurrentTab = TabNameOrganization;
                }
                else
                {
                    return;
                }
            }

            // Same fallback for About Me. A tab chosen by an earlier check is always visible, so
            // at most one of these four checks changes CurrentTab.
            if (!tabAboutMe.Visible && CurrentTab == TabNameAboutMe)
            {
                if (tabGeneral.Visible)
                {
                    CurrentTab = TabNameGeneral;
                }
                else if (tabContactInformation.Visible)
                {
                    CurrentTab = TabNameContactInformation;
                }
                else if (tabOrganization.Visible)
                {
                    CurrentTab = TabNameOrganization;
                }
                else
                {
                    return;
                }

            }

            if (!tabContactInformation.Visible && CurrentTab == TabNameContactInformation)
            {
                if (tabGeneral.Visible)
                {
                    CurrentTab = TabNameGeneral;
                }
                else if (tabAboutMe.Visible)
                {
                    CurrentTab = TabNameAboutMe;
                }
                else if (tabOrganization.Visible)
                {
                    CurrentTab = TabNameOrganization;
                }
                else
                {
                    return;
                }

            }

            if (!tabOrganization.Visible && CurrentTab == TabNameOrganization)
            {
                if (tabGeneral.Visible)
                {
                    CurrentTab = TabNameGeneral;
                }
                else if (tabAboutMe.Visible)
                {
                    CurrentTab = TabNameAboutMe;
                }
                else if (tabContactInformation.Visible)
                {
                    CurrentTab = TabNameContactInformation;
                }
                else
                {
                    return;
                }

            }
        }

        /// <summary>
        /// Shows or hides the panel around the tabs. OnLoad shows it and the error paths hide it,
        /// so the last call in a request decides.
        /// </summary>
        public void DisplayTabsPanel(bool visible)
        {
            FilterPanel.Visible = visible;
        }

        /// <summary>
        /// Looks for the control in each panel in turn and returns the first match. It returns null
        /// when no panel holds it, which callers treat as a field that is not shown.
        /// </summary>
        private Control FindEditableControl(string controlId)
        {
            Control obj = null;
            obj = GeneralPanel.FindControl(controlId);
            if (obj == null)
            {
                obj = AboutMePanel.FindControl(controlId);
                if (obj == null)
                {
                    obj = OrganizationPanel.FindControl(controlId);
                    if (obj == null)
                    {
                        obj = ContactInformationPanel.FindControl(controlId);
                    }
                }
            }
            return obj;
        }

        /// <summary>
        /// Sets the visibility of the tab header named by one of the tab constants. Any other name
        /// is ignored.
        /// </summary>
        public void DisplayTab(string tabName, bool visible)
        {
            switch (tabName)
            {
                case TabNameGeneral:
                    tabGeneral.Visible = visible;
                    break;
                case TabNameAboutMe:
                    tabAboutMe.Visible = visible;
                    break;
                case TabNameContactInformation:
                    tabContactInformation.Visible = visible;
                    break;
                case TabNameOrganization:
                    tabOrganization.Visible = visible;
                    break;
            }
        }

        // Method  [ADSearch]
        private Dictionary<string, object> ADInfo()
        {
            // Collects every attribute of the current user's account into a dictionary keyed by
            // attribute name, each entry holding that attribute's value collection. It binds
            // through a PrincipalContext on the user's domain, or on DomainName when the user's
            // domain is unknown, with DomainName as the third argument.
            Dictionary<string, object> user_details = new Dictionary<string, object>();

            string userDomain = !string.IsNullOrEmpty(CurrentDomain) ? CurrentDomain : DomainName;

            using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, userDomain, DomainName))
            {
                DirectoryEntry deUser = UserPrincipal.FindByIdentity(pc, CurrentUser).GetUnderlyingObject() as DirectoryEntry;

                foreach (string propName in deUser.Properties.PropertyNames)
                {
                    user_details.Add(propName, deUser.Properties[propName]);
                }
            }

            return user_details;
        }

        /// <summary>
        /// Replaces filter metacharacters with backslash hex escapes so the value matches
        /// literally; for example, a*b(c) becomes a\2ab\28c\29. The backslash is replaced first so
        /// that backslashes added by later replacements are not escaped again. Null or empty input
        /// is returned as is.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        /// <summary>
        /// Builds a searcher for the given filter, bound either with the stored default login or
        /// with this control's own account and password. The LDAP root is the current user's domain
        /// when known, otherwise the configured domain. It returns null when the default profile is
        /// requested but none is stored, or when setting up the entry throws, and callers treat
        /// null as nothing to read or write.
        /// </summary>
        private DirectorySearcher ADDirectorySearch(string filter)
        {
            DefaultLoginInfo context = ActiveDirectoryConfigSetup.LoadDefaultLoginInfo();

            // When the user's domain matches the configured one, or is unknown, the bare account
            // name is used.
            string LDAPUser = (UseDefaultProfile && context != null) ? context.AccountName : AccountName;

            if (!string.IsNullOrEmpty(CurrentDomain) && CurrentDomain != DomainName)
            {
                if (UseDefaultProfile && context != null)
                    LDAPUser = context.DomainName + "\\" + context.AccountName;
                else LDAPUser = DomainName + "\\" + AccountName;
            }

            DirectoryEntry de = null;

            try
            {
                // Secure requests Windows authentication and Sealing encrypts the traffic, and
                // every branch uses the same flags.
                if (UseDefaultProfile)
                {
                    if (context != null)
                    {
                        if (!string.IsNullOrEmpty(CurrentDomain))
                            de = new DirectoryEntry("LDAP://" + CurrentDomain, LDAPUser,
                                                context.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                        else
                            de = new DirectoryEntry("LDAP://" + context.DomainName, LDAPUser,
                                                context.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                    }
                    else return null;
                }
                else
                {
                    if (!string.IsNullOrEmpty(CurrentDomain))
                        de = new DirectoryEntry("LDAP://" + CurrentDomain, LDAPUser,
                                                Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                    else
                        de = new DirectoryEntry("LDAP://" + DomainName, LDAPUser,
                                                Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                }

                try
                {
                    DirectorySearcher ds2 = new DirectorySearcher(de, filter) { SearchScope = SearchScope.Subtree };
                    SearchResult results2 = ds2.FindOne();
                }
                catch
                {
                    if (UseDefaultProfile)
                    {
                        if (context != null)
                        {
                            if (!string.IsNullOrEmpty(CurrentDomain))
                                de = new DirectoryEntry("LDAP://" + CurrentDomain, LDAPUser,
                                                    context.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                            else
                                de = new DirectoryEntry("LDAP://" + context.DomainName, LDAPUser,
                                                    context.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                        }
                        else return null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(CurrentDomain))
                            de = new DirectoryEntry("LDAP://" + CurrentDomain, LDAPUser,
                                                    Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                        else
                            de = new DirectoryEntry("LDAP://" + DomainName, LDAPUser,
                                                    Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures while building the entry are traced and reported to callers as null.
                TraceHelper.TraceMessage("VADSS FindADInfo:" + ex.ToString());
                return null;
            }


            // The returned searcher uses DirectorySearcher's default scope, which searches the
            // whole subtree under the root.
            return new DirectorySearcher(de, filter);
        }
    }
}
