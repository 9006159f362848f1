/*
 * A base tool part that hosts the settings user control. CreateChildControls loads the control
 * named by TemplateFileName, hands it a dictionary of the selected web part's current settings,
 * and optionally wraps it in collapsible table HTML. The dictionary is built lazily from the web
 * part and cached in propertyValues; ApplyChanges clears that cache and reloads the template so it
 * shows what was just saved. OnPreRender fills the wrapper HTML with the client ID and a localized
 * title, or localizes Title directly when the wrapper is absent.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.PasswordResetWebpart
{
    abstract class SettingsToolPartBase : ToolPart
    {
        /// <summary>
        /// Cache behind PropertyValues; null means it is rebuilt from the web part on the next
        /// read.
        /// </summary>
        private Dictionary<string, object> propertyValues; // = null;
        /// <summary>
        /// Set in CreateChildControls; OnPreRender localizes the title only once this is non-null.
        /// </summary>
        private RessSettingsToolPartTemplate propertiesTemplate; // = null;
        /// <summary>
        /// Set by ApplyChanges when a template was found; it makes OnPreRender call EnsureControls
        /// on the template.
        /// </summary>
        private bool changesApplied = false;

        // Template file name to be overriden
        public abstract string TemplateFileName { get; }
        
        /// <summary>
        /// Keys and string forms match what the template's ApplyProperties reads. Numbers and
        /// booleans go through ToString (Mode 1 becomes "1", true becomes "True"), and several text
        /// settings turn null into string.Empty.
        /// </summary>
        public virtual Dictionary<string, object> PropertyValues
        {
            get
            {
                if (propertyValues == null)
                {
                    PasswordResetWebpart wPart = (PasswordResetWebpart)base.ParentToolPane.SelectedWebPart;
                    propertyValues = new Dictionary<string, object>();

                    propertyValues.Add("AuthentificationMode", wPart.AuthentificationMode.ToString());
                    propertyValues.Add("Mode", wPart.Mode.ToString());
                    propertyValues.Add("ConfirmationEmailMessage", wPart.ConfirmationEmailMessage.ToString());

                    propertyValues.Add("DomainNameText", wPart.DomainNameText == null ? string.Empty : wPart.DomainNameText.ToString());
                    propertyValues.Add("AccountNameText", wPart.AccountNameText == null ? string.Empty : wPart.AccountNameText.ToString());
                    propertyValues.Add("PasswordText", wPart.PasswordText == null ? string.Empty : wPart.PasswordText.ToString());
                    propertyValues.Add("AllowResetFromOUs", wPart.AllowResetFromOUs == null ? string.Empty : wPart.AllowResetFromOUs.ToString());

                    propertyValues.Add("ShowPassToUser", wPart.ShowPassToUser.ToString());
                    propertyValues.Add("ShowCaptcha", wPart.ShowCaptcha.ToString());
                    // PageRedirectUrl and Localization are stored as they are, possibly null; the
                    // template's IsNullOrEmpty checks skip null.
                    propertyValues.Add("PageRedirectUrl", wPart.PageRedirectUrl);
                    propertyValues.Add("Localization", wPart.Localization);

                    propertyValues.Add("UnlockAccount", wPart.UnlockAccount.ToString());
                    propertyValues.Add("EnableAccount", wPart.EnableAccount.ToString());
                    propertyValues.Add("UserLogonChangePassword", wPart.UserLogonChangePassword.ToString());

                    propertyValues.Add("ValidUser", wPart.ValidUser.ToString());
                    propertyValues.Add("Question1", wPart.Question1 == null ? string.Empty : wPart.Question1.ToString());
                    propertyValues.Add("Question2", wPart.Question2 == null ? string.Empty : wPart.Question2.ToString());
                    propertyValues.Add("Question3", wPart.Question3 == null ? string.Empty : wPart.Question3.ToString());
                    propertyValues.Add("ADCustomField1", wPart.ADCustomField1 == null ? string.Empty : wPart.ADCustomField1.ToString());
                    propertyValues.Add("ADCustomField2", wPart.ADCustomField2 == null ? string.Empty : wPart.ADCustomField2.ToString());
                    propertyValues.Add("ADCustomField3", wPart.ADCustomField3 == null ? string.Empty : wPart.ADCustomField3.ToString());
                    // Subject, EmailConfirmMessage and EmailMessage are read with ToString and no
                    // null check, so they must be non-null on the web part.
                    propertyValues.Add("Subject", wPart.Subject.ToString());
                    propertyValues.Add("EmailConfirmMessage", wPart.EmailConfirmMessage.ToString());
                    propertyValues.Add("EmailMessage", wPart.EmailMessage.ToString());

                    propertyValues.Add("PasswordLengthProperty", wPart.PasswordLengthProperty.ToString());
                    propertyValues.Add("IncludeLettersToPassword", wPart.IncludeLettersToPassword.ToString());
                    propertyValues.Add("IncludeUpperLettersToPassword", wPart.IncludeUpperLettersToPassword.ToString());
                    propertyValues.Add("IncludeDigitsToPassword", wPart.IncludeDigitsToPassword.ToString());
                    propertyValues.Add("IncludeSpecSignsToPassword", wPart.IncludeSpecSignsToPassword.ToString());
                }

                return propertyValues;
            }
        }

        /// <summary>
        /// Defaults to true. SettingsToolPart sets it to false in its constructor, before
        /// CreateChildControls reads it.
        /// </summary>
        private bool showBeginHtml = true;
        public bool ShowBeginHtml
        {
            get
            {
                return showBeginHtml;
            }
            set
            {
                showBeginHtml = value;
            }
        }

        /// <summary>
        /// Read from the selected web part on each use rather than cached.
        /// </summary>
        public string CurrentLocalization
        {
            get
            {
                return ((PasswordResetWebpart)base.ParentToolPane.SelectedWebPart).Localization;
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            // After ApplyChanges, the template has been given fresh values, and EnsureControls is
            // called on it again before rendering.
            if (changesApplied)
            {
                RessSettingsToolPartTemplate controlTemplate =
                    (RessSettingsToolPartTemplate)this.FindControl("PropertiesTemplate");

                if (controlTemplate != null)
                {
                    controlTemplate.EnsureControls();
                }
            }

            // litBeginHtml exists only when ShowBeginHtml was true during CreateChildControls.
            Literal beginHtml = (Literal)this.FindControl("litBeginHtml");
            if (beginHtml != null)
            {
                // Adds table tags at the beginning
                beginHtml.Text = @"
	<div>
	<table cellspacing=""0"" cellpadding=""0"" border=""0"" style=""width:0px; width:100%;border-Expand:Expand;"">
	 <tr>
	  <td>
				<div class=""UserSectionTitle""><a id=""{0}_DataSourceCategory_IMAGEANCHOR"" TabIndex=""0"" onkeydown='MSOMenu_KeyboardClick(this, 13, 32);' 
					style='cursor:hand' 
					onclick=""javascript:MSOTlPn_ToggleDisplay('{0}_DataSourceCategory', '{0}_DataSourceCategory_IMAGE', '{0}_DataSourceCategory_ANCHOR', 'Expand category: {{0}}', 'Expand category: {{0}}','{0}_DataSourceCategory_IMAGEANCHOR');"" 
					title=""Expand category: {{0}}"">&nbsp;<img id=""{0}_DataSourceCategory_IMAGE"" alt=""Expand category: {{0}}"" border=""0"" src=""/_layouts/15/images/TPMax2.gif"" /> 
					</a>
					<a TabIndex=""-1"" 
						onkeydown='MSOMenu_KeyboardClick(this, 13, 32);' 
						id=""{0}_DataSourceCategory_ANCHOR"" 
						style='cursor:hand' 
						onclick=""javascript:MSOTlPn_ToggleDisplay('{0}_DataSourceCategory', '{0}_DataSourceCategory_IMAGE', '{0}_DataSourceCategory_ANCHOR', 'Expand category: {{0}}', 'Expand category: {{0}}','{0}_DataSourceCategory_IMAGEANCHOR');"" 
						title=""Expand category: {{0}}"">&nbsp;&nbsp;{{0}}</a>
				</div>
			</td>
		</tr>
	</table>
	<div id=""{0}_DataSourceCategory"" style=""display:none;"">
		<table cellspacing=""0"" border=""0"" style=""border-width:0px;width:100%;border-Expand:Expand;"">";
                // Formatting takes two passes. This pass puts the tool part's ClientID into every
                // {0} and turns each {{0}} into {0}; the second pass fills those with the title.
                // Example: ClientID "tp1" gives the id "tp1_DataSourceCategory" and the text
                // "Expand category: {0}", which a title of "Settings" then makes "Expand category:
                // Settings".
                beginHtml.Text = string.Format(beginHtml.Text, this.ClientID);

                // The localized title of the toolpart is inserted here if a template exists
                string title = string.Empty;
                // Without the template, title stays empty, and the second pass fills the
                // placeholders with an empty string.
                if (!string.IsNullOrEmpty(this.Title) && propertiesTemplate != null)
                {
                    title = PriradorHelper.GetResourceString(this.Page, CurrentLocalization, this.Title);
                }

                beginHtml.Text = string.Format(beginHtml.Text, title);
            }
            else if (!string.IsNullOrEmpty(this.Title) && propertiesTemplate != null)
            {
                // Adds the title to the toolpart if the html template does not exist
                this.Title = PriradorHelper.GetResourceString(this.Page, CurrentLocalization, this.Title);
            }

            base.OnPreRender(e);
        }

        /// <summary>
        /// Children are added in the order begin HTML, template, end HTML, so the template renders
        /// inside the table and div that the begin literal opens and the end literal closes.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            Literal beginHtml = new Literal();
            beginHtml.ID = "litBeginHtml";

            Literal endHtml = new Literal();
            endHtml.Text = @"
    </table>
</div>";

            // Both wrapper literals depend on the same flag, which keeps the opened and closed
            // tags balanced.
            if (ShowBeginHtml)
            {
                this.Controls.Add(beginHtml);
            }

            // The cast throws InvalidCastException if the loaded control is not a
            // RessSettingsToolPartTemplate.
            propertiesTemplate = (RessSettingsToolPartTemplate)this.Page.LoadControl(
                    string.Format("~/_controltemplates/15/Prirador.PasswordResetWebpart/{0}", this.TemplateFileName));

            propertiesTemplate.ID = "PropertiesTemplate";
            // Values must be loaded before the control is added and its children are created,
            // because the template applies them only from its CreateChildControls.
            propertiesTemplate.LoadProperties(this.PropertyValues);

            this.Controls.Add(propertiesTemplate);

            // Forces the template's children to be built now, which fills its radio lists and
            // applies the loaded values.
            propertiesTemplate.EnsureControls();

            if (ShowBeginHtml)
            {
                this.Controls.Add(endHtml);
            }
        }

        /// <summary>
        /// SettingsToolPart.ApplyChanges writes the web part first and calls this afterwards, so
        /// the rebuilt dictionary holds the saved values.
        /// </summary>
        public override void ApplyChanges()
        {
            RessSettingsToolPartTemplate controlTemplate = (this.FindControl("PropertiesTemplate") as RessSettingsToolPartTemplate);

            if (controlTemplate != null)
            {
                // Clearing the cache makes the PropertyValues getter below rebuild from the web
                // part, instead of returning the values loaded at CreateChildControls.
                propertyValues = null;
                controlTemplate.LoadProperties(this.PropertyValues);
                changesApplied = true;
            }

            base.ApplyChanges();
        }
    }
}
