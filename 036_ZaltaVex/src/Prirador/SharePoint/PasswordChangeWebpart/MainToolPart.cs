/*
 * Builds the edit-pane panel for the password change web part. It creates input controls for
 * account mode, authentication mode, domain, policy text, language, checkbox options and password
 * rules, fills them from the selected web part before every render, and writes the edited values
 * back when changes are applied. CreateChildControls must run first, since it binds _webPart and
 * creates the controls; ApplyChanges and SyncChanges make sure of this through
 * EnsureChildControls. Password-rule values use -1 for "not set", which the panel shows as an
 * empty box. Every label comes from LocalizationHelper in the request's current language.
 */
using System;
using System.Web.UI; 
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Serialization;

namespace Prirador.SharePoint.PasswordChangeWebpart
{
    [CLSCompliant(false)]
    public class MainToolPart : ToolPart
    {
        TextBox DomenNameTextBox;
        TextBox txtPolicyText;
        DropDownList LocalizationDropDownList;
        RadioButtonList rbTypesList;
        RadioButtonList rbAuthentificationTypesList;
        CheckBox HideDomainFieldCheckbox;
        CheckBox AllowDomainNameInUserNameCheckbox;
        CheckBox ShowCaptchaCheckbox;

        /// <summary>
        /// Password-rule boxes; an empty box stands for the web part value -1, meaning no rule.
        /// </summary>
        TextBox MinPasswordLengthTextbox;
        TextBox MaxPasswordLengthTextbox;
        TextBox MinDigitsNumberTextbox;
        TextBox MinUpperCaseLettersTextbox;
        TextBox MinLowerCaseLettersTextbox;
        TextBox MinNonAlphaNumericTextbox;


        /// <summary>
        /// Web part being edited, taken from the tool pane in CreateChildControls and null until
        /// then.
        /// </summary>
        PasswordChangeWebpart _webPart;

        // ctor
        public MainToolPart()
            : base()
        {
            // The title is looked up when the tool part is constructed, so it uses whatever
            // language is set for the request at that moment, or 1033.English by default.
            this.Title = LocalizationHelper.GetLocalizedString("EditorPartTitle");
        }

        protected override void CreateChildControls()
        {
            // The tool pane's selected web part is cast to PasswordChangeWebpart; a web part of
            // any other type throws InvalidCastException here.
            _webPart = (PasswordChangeWebpart)ParentToolPane.SelectedWebPart;

            rbTypesList = new RadioButtonList();

            // Items added as plain strings have a value equal to their localized text. Only the
            // selected index is stored on the web part, so the order of these three items defines
            // the AccountMode numbers 0 to 2.
            rbTypesList.Items.Add(LocalizationHelper.GetLocalizedString("ModeItem1"));
            rbTypesList.Items.Add(LocalizationHelper.GetLocalizedString("ModeItem2"));
            rbTypesList.Items.Add(LocalizationHelper.GetLocalizedString("ModeItem3"));


            rbAuthentificationTypesList = new RadioButtonList();
            // As above, the order of these items defines AuthentificationMode values 0 to 2.
            rbAuthentificationTypesList.Items.Add(LocalizationHelper.GetLocalizedString("AuthentificationModeItem1"));
            rbAuthentificationTypesList.Items.Add(LocalizationHelper.GetLocalizedString("AuthentificationModeItem2"));
            rbAuthentificationTypesList.Items.Add(LocalizationHelper.GetLocalizedString("AuthentificationModeItem3"));


            DomenNameTextBox = new TextBox();
            DomenNameTextBox.Width = 150;

            txtPolicyText = new TextBox();
            txtPolicyText.TextMode = TextBoxMode.MultiLine;
            txtPolicyText.Width = 300;
            txtPolicyText.Height = 50;

            LocalizationDropDownList = new DropDownList();
            // The ArrayList holds language names as strings, so each item's text and value are
            // both the name, e.g. "1033.English", which is the form stored in the web part's
            // Localization property.
            LocalizationDropDownList.DataSource = LocalizationHelper.GetAvailableLocalizations();
            LocalizationDropDownList.DataBind();
            LocalizationDropDownList.Width = 150;

            HideDomainFieldCheckbox = new CheckBox();
            HideDomainFieldCheckbox.Text = LocalizationHelper.GetLocalizedString("HideDomainField");

            AllowDomainNameInUserNameCheckbox = new CheckBox();
            AllowDomainNameInUserNameCheckbox.Text = LocalizationHelper.GetLocalizedString("AllowDomainNameInUserName");

            ShowCaptchaCheckbox = new CheckBox();
            ShowCaptchaCheckbox.Text = LocalizationHelper.GetLocalizedString("ShowCaptcha");

            MinPasswordLengthTextbox = new TextBox();
            MinPasswordLengthTextbox.Width = 150;

            MaxPasswordLengthTextbox = new TextBox();
            MaxPasswordLengthTextbox.Width = 150;

            MinDigitsNumberTextbox = new TextBox();
            MinDigitsNumberTextbox.Width = 150;

            MinUpperCaseLettersTextbox = new TextBox();
            MinUpperCaseLettersTextbox.Width = 150;

            MinLowerCaseLettersTextbox = new TextBox();
            MinLowerCaseLettersTextbox.Width = 150;

            MinNonAlphaNumericTextbox = new TextBox();
            MinNonAlphaNumericTextbox.Width = 150;



            // Adding the controls to Controls makes them take part in postback and view state.
            // RenderToolPart writes them out one by one in its own layout.
            this.Controls.Add(rbTypesList);
            this.Controls.Add(rbAuthentificationTypesList);
            this.Controls.Add(DomenNameTextBox);
            this.Controls.Add(txtPolicyText);
            this.Controls.Add(LocalizationDropDownList);
            this.Controls.Add(HideDomainFieldCheckbox);
            this.Controls.Add(AllowDomainNameInUserNameCheckbox);
            this.Controls.Add(ShowCaptchaCheckbox);
            this.Controls.Add(MinPasswordLengthTextbox);
            this.Controls.Add(MaxPasswordLengthTextbox);
            this.Controls.Add(MinDigitsNumberTextbox);
            this.Controls.Add(MinLowerCaseLettersTextbox);
            this.Controls.Add(MinUpperCaseLettersTextbox);
            this.Controls.Add(MinNonAlphaNumericTextbox);
            

            // In per-user personalization only the two mode lists, the domain box, the policy text
            // and the language list are disabled; the checkboxes and password-rule boxes stay
            // editable.
            if (WebPartManager.Personalization.Scope == global::System.Web.UI.WebControls.WebParts.PersonalizationScope.User)
            {
                //In user personalization scope disable controls
                //to avoid setting shared properties
                rbTypesList.Enabled = false;
                rbAuthentificationTypesList.Enabled = false;
                DomenNameTextBox.Enabled = false;
                txtPolicyText.Enabled = false;
                LocalizationDropDownList.Enabled = false;
                return;
            }

        }

        protected override void RenderToolPart(HtmlTextWriter writer)
        {
            // Values are copied from the web part just before every render, so the panel always
            // shows the stored settings, and SyncChanges only needs to ensure the controls exist.
            rbTypesList.SelectedIndex = _webPart.AccountMode;
            rbAuthentificationTypesList.SelectedIndex = _webPart.AuthentificationMode;
            DomenNameTextBox.Text = _webPart.DomenNameOnly;
            txtPolicyText.Text = _webPart.PolicyText;
            HideDomainFieldCheckbox.Checked = _webPart.HideDomainName;
            AllowDomainNameInUserNameCheckbox.Checked = _webPart.AllowDomainNameInUserName;
            ShowCaptchaCheckbox.Checked = _webPart.ShowCaptcha;
            // Rule values of zero or below, including the -1 stored for "not set", are shown as an
            // empty box; e.g. 8 shows "8" and -1 shows "".
            MinPasswordLengthTextbox.Text = (_webPart.MinPasswordLength > 0 ? _webPart.MinPasswordLength.ToString() : "");
            MaxPasswordLengthTextbox.Text = (_webPart.MaxPasswordLength > 0 ? _webPart.MaxPasswordLength.ToString() : "");
            MinDigitsNumberTextbox.Text = (_webPart.MinDigitsNumber > 0 ? _webPart.MinDigitsNumber.ToString() : "");
            MinUpperCaseLettersTextbox.Text = (_webPart.MinUpperCaseLetters > 0 ? _webPart.MinUpperCaseLetters.ToString() : "");
            MinLowerCaseLettersTextbox.Text = (_webPart.MinLowerCaseLetters > 0 ? _webPart.MinLowerCaseLetters.ToString() : "");
            MinNonAlphaNumericTextbox.Text = (_webPart.MinNonAlphaNumeric > 0 ? _webPart.MinNonAlphaNumeric.ToString() : "");
            // Selects the drop-down entry whose value matches the stored language name; with no
            // match, no entry is explicitly selected.
            LocalizationHelper.SelectItemByValue(LocalizationDropDownList, _webPart.Localization);



            writer.WriteBreak();
            writer.Write(LocalizationHelper.GetLocalizedString("Localization"));
            writer.WriteBreak();
            LocalizationDropDownList.RenderControl(writer);
            writer.WriteBreak();
            writer.WriteBreak();
            writer.Write(LocalizationHelper.GetLocalizedString("ModeText"));
            writer.WriteBreak();
            rbTypesList.RenderControl(writer);
            writer.Write(LocalizationHelper.GetLocalizedString("DomainLabel"));
            writer.WriteBreak();
            DomenNameTextBox.RenderControl(writer);
            writer.WriteBreak();
            writer.WriteBreak();
            HideDomainFieldCheckbox.RenderControl(writer);
            writer.WriteBreak();
            AllowDomainNameInUserNameCheckbox.RenderControl(writer);
            writer.WriteBreak();
            ShowCaptchaCheckbox.RenderControl(writer);
            writer.WriteBreak();
            writer.WriteBreak();
            // Literal HTML divider written straight to the output, separating the checkbox group
            // from the authentication mode list.
            writer.Write("<div style='width:100%' class='UserDottedLine'></div>");
            writer.Write(LocalizationHelper.GetLocalizedString("AuthentificationModeText"));
            writer.WriteBreak();
            rbAuthentificationTypesList.RenderControl(writer);
            writer.Write("<div style='width:100%' class='UserDottedLine'></div>");
            writer.WriteBreak();
            writer.Write(LocalizationHelper.GetLocalizedString("PolicyTextLiteral"));
            writer.WriteBreak();
            txtPolicyText.RenderControl(writer);
            writer.WriteBreak();
            writer.WriteBreak();

            writer.Write(LocalizationHelper.GetLocalizedString("PasswordValidationOptions"));
            writer.WriteBreak();
            writer.WriteBreak();

            writer.Write(LocalizationHelper.GetLocalizedString("MinPasswordLength"));
            writer.WriteBreak();
            MinPasswordLengthTextbox.RenderControl(writer);
            writer.WriteBreak();
            writer.WriteBreak();

            writer.Write(LocalizationHelper.GetLocalizedString("MaxPasswordLength"));
            writer.WriteBreak();
            MaxPasswordLengthTextbox.RenderControl(writer);
            writer.WriteBreak();
            writer.WriteBreak();

            writer.Write(LocalizationHelper.GetLocalizedString("MinDigitsNumber"));
            writer.WriteBreak();
            MinDigitsNumberTextbox.RenderControl(writer);
            writer.WriteBreak();
            writer.WriteBreak();

            // The lower-case box is rendered before the upper-case box, in the same order as they
            // were added to Controls.
            writer.Write(LocalizationHelper.GetLocalizedString("MinLowerCaseLetters"));
            writer.WriteBreak();
            MinLowerCaseLettersTextbox.RenderControl(writer);
            writer.WriteBreak();
            writer.WriteBreak();

            writer.Write(LocalizationHelper.GetLocalizedString("MinUpperCaseLetters"));
            writer.WriteBreak();
            MinUpperCaseLettersTextbox.RenderControl(writer);
            writer.WriteBreak();
            writer.WriteBreak();

            writer.Write(LocalizationHelper.GetLocalizedString("MinNonAlphanumericCharacters"));
            writer.WriteBreak();
            MinNonAlphaNumericTextbox.RenderControl(writer);
            writer.WriteBreak();
            writer.WriteBreak();


        }

        /// <summary>
        /// Only makes sure the controls exist; RenderToolPart reloads them from the web part on
        /// each render.
        /// </summary>
        public override void SyncChanges()
        {
            EnsureChildControls();
        }


        /// <summary>
        /// Copies each control's value back onto the web part. EnsureChildControls runs first so
        /// that _webPart and the controls are set even if CreateChildControls has not yet run in
        /// this request.
        /// </summary>
        public override void ApplyChanges()
        {
            EnsureChildControls();
            // SelectedIndex is -1 when no radio button is chosen, and that -1 is stored as is.
            _webPart.AccountMode = rbTypesList.SelectedIndex;
            _webPart.DomenNameOnly = DomenNameTextBox.Text;
            _webPart.PolicyText = txtPolicyText.Text;
            _webPart.AuthentificationMode = rbAuthentificationTypesList.SelectedIndex;
            // Stores the selected language file name without extension, or an empty string when
            // the list has no items.
            _webPart.Localization = LocalizationDropDownList.SelectedValue;
            _webPart.HideDomainName = HideDomainFieldCheckbox.Checked;
            _webPart.AllowDomainNameInUserName = AllowDomainNameInUserNameCheckbox.Checked;
            _webPart.ShowCaptcha = ShowCaptchaCheckbox.Checked;
            
            // Each rule box becomes a positive integer or -1: "8" stores 8, while "", "abc", "0"
            // and "-3" all store -1, which RenderToolPart shows again as an empty box.
            int templateValue = -1;
            if (int.TryParse(MinPasswordLengthTextbox.Text, out templateValue) && templateValue > 0)
                _webPart.MinPasswordLength = templateValue;
            else
                _webPart.MinPasswordLength = -1;

            templateValue = -1;
            if (int.TryParse(MaxPasswordLengthTextbox.Text, out templateValue) && templateValue > 0)
                _webPart.MaxPasswordLength = templateValue;
            else
                _webPart.MaxPasswordLength = -1;

            templateValue = -1;
            if (int.TryParse(MinDigitsNumberTextbox.Text, out templateValue) && templateValue > 0)
                _webPart.MinDigitsNumber = templateValue;
            else
                _webPart.MinDigitsNumber = -1;

            templateValue = -1;
            if (int.TryParse(MinLowerCaseLettersTextbox.Text, out templateValue) && templateValue > 0)
                _webPart.MinLowerCaseLetters = templateValue;
            else
                _webPart.MinLowerCaseLetters = -1;

            templateValue = -1;
            if (int.TryParse(MinUpperCaseLettersTextbox.Text, out templateValue) && templateValue > 0)
                _webPart.MinUpperCaseLetters = templateValue;
            else
                _webPart.MinUpperCaseLetters = -1;

            templateValue = -1;
            if (int.TryParse(MinNonAlphaNumericTextbox.Text, out templateValue) && templateValue > 0)
                _webPart.MinNonAlphaNumeric = templateValue;
            else
                _webPart.MinNonAlphaNumeric = -1;

            // The third account mode forces AuthentificationMode to 1, overriding the radio
            // selection stored above; this must stay after that assignment, or the selection would
            // win.
            if (rbTypesList.SelectedIndex == 2)
                _webPart.AuthentificationMode = 1;

            // Runs only after every property, including the mode override, has been assigned.
            _webPart.RefreshState();


        }
    }
}
