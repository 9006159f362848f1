/*
 * Backs the settings form shown in the web part's tool pane. It holds stored values handed in,
 * copies them into the form controls, and reads the controls back out as a dictionary of strings.
 * The owner must call LoadProperties before child controls are created; CreateChildControls then
 * fills the two radio lists and, only if values were loaded, runs ApplyProperties, so the lists
 * already have items to select. OnPreRender localizes every label and shows or hides panels from
 * the two radio selections. The Properties getter rebuilds the dictionary from the controls on
 * each read, using the same keys ApplyProperties looks up.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Web.UI.HtmlControls;
using System;

namespace Prirador.SharePoint.PasswordResetWebpart
{
    public partial class RessSettingsToolPartTemplate : UserControl
    {
        /// <summary>
        /// Holds the stored values from LoadProperties, keyed like the Properties dictionary. It
        /// stays null until LoadProperties runs, which is why every read of it is gated on
        /// propertiesLoaded.
        /// </summary>
        private IDictionary<string, object> propertyValues; //  = null;
        /// <summary>
        /// Set only by LoadProperties; it tells CreateChildControls and GetProperties that
        /// propertyValues may be read.
        /// </summary>
        private bool propertiesLoaded = false;

        /// <summary>
        /// Binding here gives the drop-down its items early in the lifecycle; ApplyProperties later
        /// selects the stored Localization among them.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            this.ddlLocalization.DataSource = PriradorHelper.GetResourcesList();
            this.ddlLocalization.DataBind();

            // Handlers are attached on every request, so SelectedIndexChanged can fire on a
            // postback whose radio selection changed.
            AttachEventHandlers();

            base.OnInit(e);
        }

        private void AttachEventHandlers()
        {
            this.rbAuthList.SelectedIndexChanged +=
                new EventHandler(rbAuthList_SelectedIndexChanged);

            this.rbSecurityList.SelectedIndexChanged +=
                new EventHandler(rbSecurityList_SelectedIndexChanged);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            LocalizeLabels();

            // Visibility is recomputed on every render from the current selections, after any
            // SelectedIndexChanged handler has run. Example: if the auth list was just changed to
            // "1", this line disables the security list and the next hides the AD login panel. The
            // handler has also moved security to "1", so the question panel hides and the e-mail
            // options panel and valid-e-mail check box show.
            this.rbSecurityList.Enabled = this.rbAuthList.SelectedValue == "0";
            this.panAdLogin.Visible = this.rbAuthList.SelectedValue == "0";
            this.panSecQuests.Visible = this.rbSecurityList.SelectedValue == "0";
            this.panEMailOptions.Visible = this.rbSecurityList.SelectedValue == "1";
            this.cbCheckForValidEmail.Enabled = this.rbSecurityList.SelectedValue == "1";

            base.OnPreRender(e);
        }

        /// <summary>
        /// Only display texts are set here; no values or selections change, so it can run after
        /// ApplyProperties without undoing it.
        /// </summary>
        private void LocalizeLabels()
        {
            // Labels
            this.ltrAuthMode.Text = PriradorHelper.GetResourceString("AuthentificationModeText");
            this.ltrSecurityMode.Text = PriradorHelper.GetResourceString("ModeText");
            // Check box captions get a leading space to set the text apart from the box; the
            // password-option check boxes further down do not.
            this.cbConfirmMail.Text = " " + PriradorHelper.GetResourceString("ConfirmationEmailMessageCheckBoxText");

            this.lgdAdLogin.InnerText = PriradorHelper.GetResourceString("AdministrativeOptionsToolPartTitle");
            this.ltrAdLogin.Text = PriradorHelper.GetResourceString("AdministrativeOptionsText");
            this.ltrDomainName.Text = PriradorHelper.GetResourceString("DomainNameText");
            this.ltrUserName.Text = PriradorHelper.GetResourceString("AccountNameText");
            this.ltrPassword.Text = PriradorHelper.GetResourceString("PasswordText");
            this.ltPageRedirectUrl.Text = PriradorHelper.GetResourceString("PageRedirectUrl");
            this.ltrAllowResetUsersFromOUs.Text = PriradorHelper.GetResourceString("AllowResetFromOUs");
            this.cbUnlockAccount.Text = " " + PriradorHelper.GetResourceString("UnlockAccountCheckBoxText");
            this.cbShowCaptcha.Text = " " + PriradorHelper.GetResourceString("ShowCaptcha");
            this.cbEnableAccount.Text = " " + PriradorHelper.GetResourceString("EnableAccountCheckBoxText");
            this.cbMustChangePassword.Text = " " + PriradorHelper.GetResourceString("UserLogonChangePasswordCheckBoxText");
            this.cbCheckForValidEmail.Text = " " + PriradorHelper.GetResourceString("ValidUserCheckBoxText");

            this.lgdSecQuests.InnerText = PriradorHelper.GetResourceString("SecurityQuestionToolPartTitle");
            this.ltrSecQuests.Text = PriradorHelper.GetResourceString("SecurityQuestionOptionsText");
            this.ltrSecQue1.Text = PriradorHelper.GetResourceString("SecurityQuestionText1");
            this.ltrSecAns1.Text = PriradorHelper.GetResourceString("ADCustomField1");
            this.ltrSecQue2.Text = PriradorHelper.GetResourceString("SecurityQuestionText2");
            this.ltrSecAns2.Text = PriradorHelper.GetResourceString("ADCustomField2");
            this.ltrSecQue3.Text = PriradorHelper.GetResourceString("SecurityQuestionText3");
            this.ltrSecAns3.Text = PriradorHelper.GetResourceString("ADCustomField3");

            this.lgdEMailOpt.InnerText = PriradorHelper.GetResourceString("EmailOptionsToolPartTitle");
            this.ltrEMailOpt.Text = PriradorHelper.GetResourceString("ConfirmationEmailOptionsText");
            this.ltrConfirmEmailSubj.Text = PriradorHelper.GetResourceString("SubjectText");
            this.ltrConfirmEmailBody.Text = PriradorHelper.GetResourceString("EmailConfirmMessage");
            this.ltrEmailBody.Text = PriradorHelper.GetResourceString("EmailMessage");

            this.ltrPasswordStrong.Text = PriradorHelper.GetResourceString("PasswordProperties");
            this.ltrPasswordLength.Text = PriradorHelper.GetResourceString("PasswordLength");
            this.cbAllowLetters.Text = PriradorHelper.GetResourceString("IncludeLetters");
            this.cbAllowUpperLetters.Text = PriradorHelper.GetResourceString("IncludeUpperLetters");
            this.cbAllowDigits.Text = PriradorHelper.GetResourceString("IncludeDigits");
            this.cbAllowSpecificSigns.Text = PriradorHelper.GetResourceString("IncludeSpecificSymbols");
            this.cbShowPasswordToUser.Text = PriradorHelper.GetResourceString("ShowPassToUser");

            this.ltLocalization.Text = PriradorHelper.GetResourceString("Localization");
        }

        /// <summary>
        /// FillLists runs before base.CreateChildControls and ApplyProperties because selecting the
        /// stored AuthentificationMode and Mode needs the "0" and "1" items it adds. It clears the
        /// lists first, so a second run does not duplicate items.
        /// </summary>
        protected override void CreateChildControls()
        {
            FillLists();

            base.CreateChildControls();

            // Without a prior LoadProperties, the controls keep their markup defaults or posted
            // values.
            if (propertiesLoaded)
            {
                ApplyProperties();
            }
        }

        /// <summary>
        /// Public entry to the protected EnsureChildControls. The tool part calls it after adding
        /// this control, and again in its OnPreRender after changes are applied.
        /// </summary>
        internal void EnsureControls()
        {
            this.EnsureChildControls();
        }

        /// <summary>
        /// Not cached: each get builds a new dictionary from the current control state.
        /// </summary>
        public IDictionary<string, object> Properties
        {
            get
            {
                return GetProperties();
            }
        }

        /// <summary>
        /// Each key is added once, so Dictionary.Add never meets a duplicate. Check boxes become
        /// "True"/"False", except ShowPassToUser, which is lower-cased to "true"/"false".
        /// bool.Parse ignores case, so both forms parse in the tool part and in ApplyProperties.
        /// </summary>
        private IDictionary<string, object> GetProperties()
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();

            dic.Add("AuthentificationMode", this.rbAuthList.SelectedValue);
            dic.Add("Mode", this.rbSecurityList.SelectedValue);
            dic.Add("ConfirmationEmailMessage", this.cbConfirmMail.Checked.ToString());
            dic.Add("DomainNameText", this.txtDomainName.Text);
            dic.Add("AccountNameText", this.txtUserName.Text);
            // An empty password box means "keep the stored password": with values loaded, the
            // stored PasswordText is returned instead. GetPropertyValue is reached only when
            // propertiesLoaded is true, so propertyValues is never null there. Without loaded
            // values, the empty text is returned as it is.
            dic.Add("PasswordText", string.IsNullOrEmpty(this.txtPassword.Text) && propertiesLoaded
                ? this.GetPropertyValue("PasswordText") : this.txtPassword.Text);
            dic.Add("AllowResetFromOUs", this.tbAllowResetUsersFromOUs.Text);
            dic.Add("ShowPassToUser", this.cbShowPasswordToUser.Checked.ToString().ToLower());
            dic.Add("PageRedirectUrl", this.tbPageRedirectUrl.Text);
            dic.Add("UnlockAccount", this.cbUnlockAccount.Checked.ToString());
            dic.Add("ShowCaptcha", this.cbShowCaptcha.Checked.ToString());
            dic.Add("EnableAccount", this.cbEnableAccount.Checked.ToString());
            dic.Add("UserLogonChangePassword", this.cbMustChangePassword.Checked.ToString());
            dic.Add("ValidUser", this.cbCheckForValidEmail.Checked.ToString());
            dic.Add("Question1", this.txtSecQue1.Text);
            dic.Add("Question2", this.txtSecQue2.Text);
            dic.Add("Question3", this.txtSecQue3.Text);
            dic.Add("ADCustomField1", this.txtSecAns1.Text);
            dic.Add("ADCustomField2", this.txtSecAns2.Text);
            dic.Add("ADCustomField3", this.txtSecAns3.Text);
            dic.Add("Subject", this.txtConfirmEmailSubj.Text);
            dic.Add("EmailConfirmMessage", this.txtConfirmEmailBody.Text);
            dic.Add("EmailMessage", this.txtEmailBody.Text);
            dic.Add("PasswordLengthProperty", this.txtPasswordLength.Text);
            dic.Add("IncludeLettersToPassword", this.cbAllowLetters.Checked.ToString());
            dic.Add("IncludeUpperLettersToPassword", this.cbAllowUpperLetters.Checked.ToString());
            dic.Add("IncludeDigitsToPassword", this.cbAllowDigits.Checked.ToString());
            dic.Add("IncludeSpecSignsToPassword", this.cbAllowSpecificSigns.Checked.ToString());
            // SelectedValue is empty when the drop-down has no items; the tool part then keeps the
            // web part's current Localization.
            dic.Add("Localization", this.ddlLocalization.SelectedValue);

            return dic;
        }

        /// <summary>
        /// Only stores the reference and sets the flag; the controls change later, in
        /// CreateChildControls. It must therefore be called before child controls are created for
        /// the values to appear.
        /// </summary>
        public void LoadProperties(IDictionary<string, object> props)
        {
            this.propertyValues = props;
            this.propertiesLoaded = true;
        }

        /// <summary>
        /// A missing key yields string.Empty. A present key is cast to string, so a stored null
        /// passes through as null and a non-string value throws InvalidCastException.
        /// </summary>
        private string GetPropertyValue(string key)
        {
            if (propertyValues.ContainsKey(key))
            {
                return (string)propertyValues[key];
            }

            return string.Empty;
        }

        /// <summary>
        /// Each setting overwrites its control only when the stored text is non-empty, so an empty
        /// or missing value leaves the markup default. Boolean settings go through bool.Parse,
        /// which ignores case and surrounding white space. "True" from the web part and "true" from
        /// ShowPassToUser both parse; any other text throws FormatException.
        /// </summary>
        private void ApplyProperties()
        {
            if (!string.IsNullOrEmpty(this.GetPropertyValue("AuthentificationMode")))
            {
                PriradorHelper.SelectListItem(this.rbAuthList, this.GetPropertyValue("AuthentificationMode"));
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("Mode")))
            {
                PriradorHelper.SelectListItem(this.rbSecurityList, this.GetPropertyValue("Mode"));
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("Localization")))
            {
                PriradorHelper.SelectListItem(this.ddlLocalization, this.GetPropertyValue("Localization"));
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("ShowPassToUser")))
            {
                this.cbShowPasswordToUser.Checked = bool.Parse(this.GetPropertyValue("ShowPassToUser"));
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("PageRedirectUrl")))
            {
                this.tbPageRedirectUrl.Text = this.GetPropertyValue("PageRedirectUrl");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("ConfirmationEmailMessage")))
            {
                this.cbConfirmMail.Checked = bool.Parse(this.GetPropertyValue("ConfirmationEmailMessage"));
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("DomainNameText")))
            {
                this.txtDomainName.Text = this.GetPropertyValue("DomainNameText");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("AccountNameText")))
            {
                this.txtUserName.Text = this.GetPropertyValue("AccountNameText");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("PasswordText")))
            {
                this.txtPassword.Text = this.GetPropertyValue("PasswordText");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("AllowResetFromOUs")))
            {
                this.tbAllowResetUsersFromOUs.Text = this.GetPropertyValue("AllowResetFromOUs");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("UnlockAccount")))
            {
                this.cbUnlockAccount.Checked = bool.Parse(this.GetPropertyValue("UnlockAccount"));
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("ShowCaptcha")))
            {
                this.cbShowCaptcha.Checked = bool.Parse(this.GetPropertyValue("ShowCaptcha"));
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("EnableAccount")))
            {
                this.cbEnableAccount.Checked = bool.Parse(this.GetPropertyValue("EnableAccount"));
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("UserLogonChangePassword")))
            {
                this.cbMustChangePassword.Checked = bool.Parse(this.GetPropertyValue("UserLogonChangePassword"));
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("ValidUser")))
            {
                this.cbCheckForValidEmail.Checked = bool.Parse(this.GetPropertyValue("ValidUser"));
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("Question1")))
            {
                this.txtSecQue1.Text = this.GetPropertyValue("Question1");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("Question2")))
            {
                this.txtSecQue2.Text = this.GetPropertyValue("Question2");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("Question3")))
            {
                this.txtSecQue3.Text = this.GetPropertyValue("Question3");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("ADCustomField1")))
            {
                this.txtSecAns1.Text = this.GetPropertyValue("ADCustomField1");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("ADCustomField2")))
            {
                this.txtSecAns2.Text = this.GetPropertyValue("ADCustomField2");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("ADCustomField3")))
            {
                this.txtSecAns3.Text = this.GetPropertyValue("ADCustomField3");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("Subject")))
            {
                this.txtConfirmEmailSubj.Text = this.GetPropertyValue("Subject");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("EmailConfirmMessage")))
            {
                this.txtConfirmEmailBody.Text = this.GetPropertyValue("EmailConfirmMessage");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("EmailMessage")))
            {
                this.txtEmailBody.Text = this.GetPropertyValue("EmailMessage");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("PasswordLengthProperty")))
            {
                this.txtPasswordLength.Text = this.GetPropertyValue("PasswordLengthProperty");
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("IncludeLettersToPassword")))
            {
                this.cbAllowLetters.Checked = bool.Parse(this.GetPropertyValue("IncludeLettersToPassword"));
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("IncludeUpperLettersToPassword")))
            {
                this.cbAllowUpperLetters.Checked = bool.Parse(this.GetPropertyValue("IncludeUpperLettersToPassword"));
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("IncludeDigitsToPassword")))
            {
                this.cbAllowDigits.Checked = bool.Parse(this.GetPropertyValue("IncludeDigitsToPassword"));
            }

            if (!string.IsNullOrEmpty(this.GetPropertyValue("IncludeSpecSignsToPassword")))
            {
                this.cbAllowSpecificSigns.Checked = bool.Parse(this.GetPropertyValue("IncludeSpecSignsToPassword"));
            }
        }

        /// <summary>
        /// A password TextBox does not echo its text back to the browser, and the value attribute is
        /// kept unset; an empty posted password keeps the stored one in GetProperties.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            this.txtPassword.Attributes.Remove("value");

            base.Render(writer);
        }

        /// <summary>
        /// The values "0" and "1" are what OnPreRender, rbAuthList_SelectedIndexChanged and the
        /// tool part's int.Parse expect; the display texts come from resources.
        /// </summary>
        private void FillLists()
        {
            // rbAuthList
            this.rbAuthList.Items.Clear();
            this.rbAuthList.Items.Add(new ListItem(PriradorHelper.GetResourceString("AuthentificationModeItem1"), "0"));
            this.rbAuthList.Items.Add(new ListItem(PriradorHelper.GetResourceString("AuthentificationModeItem2"), "1"));

            // rbSecurityList
            this.rbSecurityList.Items.Clear();
            this.rbSecurityList.Items.Add(new ListItem(PriradorHelper.GetResourceString("ModeItem1"), "0"));
            this.rbSecurityList.Items.Add(new ListItem(PriradorHelper.GetResourceString("ModeItem2"), "1"));
        }

        /// <summary>
        /// Choosing authentication "1" forces the security mode to "1". OnPreRender then disables
        /// the security list, so it cannot be changed back while that mode holds.
        /// </summary>
        private void rbAuthList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.rbAuthList.SelectedValue == "1")
            {
                PriradorHelper.SelectListItem(this.rbSecurityList, "1");
            }
        }

        private void rbSecurityList_SelectedIndexChanged(object sender, EventArgs e)
        {
        }
    }
}
