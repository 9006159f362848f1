/*
 * A concrete tool part that loads SettingsToolPartTemplate.ascx. On ApplyChanges it copies every
 * value from the template's Properties dictionary onto the selected PasswordResetWebpart, parsing
 * numbers and booleans. It turns off the surrounding begin/end HTML, so the base class localizes
 * Title instead. After writing all properties it calls RefreshState and then base.ApplyChanges,
 * which rebuilds the cached values from the updated web part and reloads them into the template.
 * That order matters, since the rebuild reads the web part.
 */
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.PasswordResetWebpart
{
    class SettingsToolPart : SettingsToolPartBase 
    {
        public SettingsToolPart()
        {
            // With this false, the base adds neither the litBeginHtml literal nor the closing
            // table HTML.
            this.ShowBeginHtml = false;
        }

        public override string TemplateFileName
        {
            get { return "SettingsToolPartTemplate.ascx"; }
        }

        public override void ApplyChanges()
        {
            // The selected web part must be a PasswordResetWebpart, and the template control must
            // exist under the ID PropertiesTemplate.
            PasswordResetWebpart wPart = (PasswordResetWebpart)base.ParentToolPane.SelectedWebPart;

            RessSettingsToolPartTemplate controlTemplate = (this.FindControl("PropertiesTemplate") as RessSettingsToolPartTemplate);

            // Properties builds a fresh dictionary from the controls on each access, so every
            // lookup below reads the current control state. The modes come from the radio values
            // "0"/"1"; int.Parse throws FormatException if no item is selected and the value is
            // empty.
            wPart.AuthentificationMode = int.Parse(controlTemplate.Properties["AuthentificationMode"].ToString());
            wPart.Mode = int.Parse(controlTemplate.Properties["Mode"].ToString());
            wPart.ConfirmationEmailMessage =
                bool.Parse(controlTemplate.Properties["ConfirmationEmailMessage"].ToString());

            wPart.DomainNameText = controlTemplate.Properties["DomainNameText"].ToString();
            wPart.AccountNameText = controlTemplate.Properties["AccountNameText"].ToString();
            wPart.PasswordText = controlTemplate.Properties["PasswordText"].ToString();
            wPart.AllowResetFromOUs = controlTemplate.Properties["AllowResetFromOUs"].ToString();

            // An empty drop-down value keeps the web part's current Localization rather than
            // clearing it.
            if (!string.IsNullOrEmpty(controlTemplate.Properties["Localization"].ToString()))
            {
                wPart.Localization = controlTemplate.Properties["Localization"].ToString();
            }

            wPart.PageRedirectUrl = controlTemplate.Properties["PageRedirectUrl"].ToString();

            wPart.ShowPassToUser =
                 bool.Parse(controlTemplate.Properties["ShowPassToUser"].ToString());
            wPart.ShowCaptcha = bool.Parse(controlTemplate.Properties["ShowCaptcha"].ToString());
            wPart.UnlockAccount =
                bool.Parse(controlTemplate.Properties["UnlockAccount"].ToString());
            wPart.EnableAccount =
                bool.Parse(controlTemplate.Properties["EnableAccount"].ToString());
            wPart.UserLogonChangePassword =
                bool.Parse(controlTemplate.Properties["UserLogonChangePassword"].ToString());
            wPart.ValidUser =
                bool.Parse(controlTemplate.Properties["ValidUser"].ToString());
            wPart.Question1 = controlTemplate.Properties["Question1"].ToString();
            wPart.Question2 = controlTemplate.Properties["Question2"].ToString();
            wPart.Question3 = controlTemplate.Properties["Question3"].ToString();
            wPart.ADCustomField1 = controlTemplate.Properties["ADCustomField1"].ToString();
            wPart.ADCustomField2 = controlTemplate.Properties["ADCustomField2"].ToString();
            wPart.ADCustomField3 = controlTemplate.Properties["ADCustomField3"].ToString();
            wPart.Subject = controlTemplate.Properties["Subject"].ToString();
            wPart.EmailConfirmMessage = controlTemplate.Properties["EmailConfirmMessage"].ToString();
            wPart.EmailMessage = controlTemplate.Properties["EmailMessage"].ToString();
            // Any parse failure, such as "abc" or an empty box, stores 0 instead of aborting the
            // apply.
            try
            {
                wPart.PasswordLengthProperty =
                    int.Parse(controlTemplate.Properties["PasswordLengthProperty"].ToString());
            }
            catch
            {
                wPart.PasswordLengthProperty = 0;
            }

            wPart.IncludeLettersToPassword =
                bool.Parse(controlTemplate.Properties["IncludeLettersToPassword"].ToString());
            wPart.IncludeUpperLettersToPassword =
                bool.Parse(controlTemplate.Properties["IncludeUpperLettersToPassword"].ToString());
            wPart.IncludeDigitsToPassword =
                bool.Parse(controlTemplate.Properties["IncludeDigitsToPassword"].ToString());
            wPart.IncludeSpecSignsToPassword =
                bool.Parse(controlTemplate.Properties["IncludeSpecSignsToPassword"].ToString());

            // RefreshState and base.ApplyChanges come after all assignments, so both see the new
            // values.
            wPart.RefreshState();

            base.ApplyChanges();

        }
    }
}
