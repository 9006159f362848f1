/*
 * SharePoint tool parts for the password expiration web part. SettingsToolpart shows four labelled
 * text boxes filled from the selected PassExpWarning, writes them back in ApplyChanges and then
 * has the part rebuild itself. AboutToolpart shows the product name and version and a licence line
 * from PasswordExpirationService.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.PasswordExpiration.Dto;

namespace Prirador.SharePoint.PasswordExpiration
{
    /// <summary>
    /// PassExpWarning's settings, written from its caller: Localization, RedirectUrl, DaysForRedirect,
    /// MessageTemplate; Apply stores them and calls RefreshState.
    /// </summary>
    public class SettingsToolpart : ToolPart
    {
        readonly string webPartId;
        TextBox tbLocalization, tbRedirectUrl, tbDaysForRedirect, tbMessageTemplate;

        public SettingsToolpart(string webPartId)
        {
            this.webPartId = webPartId;
        }

        /// <summary>
        /// The tool pane's selected web part must be a PassExpWarning, or this cast throws.
        /// </summary>
        PassExpWarning Part { get { return (PassExpWarning)ParentToolPane.SelectedWebPart; } }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            var wp = Part;
            tbLocalization = Add("Localization", wp.Localization);
            tbRedirectUrl = Add("RedirectUrl", wp.RedirectUrl);
            tbDaysForRedirect = Add("DaysForRedirect", wp.DaysForRedirect.ToString());
            tbMessageTemplate = Add("MessageTemplate", wp.MessageTemplate);
            tbMessageTemplate.TextMode = TextBoxMode.MultiLine;
        }

        TextBox Add(string key, string value)
        {
            // The key serves twice: it is the resource name for the label and the suffix of the
            // box's ID, as in "tbRedirectUrl".
            Controls.Add(new Literal { Text = "<div>" + ResourceHelper.GetLocalizedString(key) + "</div>" });
            var tb = new TextBox { ID = "tb" + key, Text = value };
            Controls.Add(tb);
            return tb;
        }

        public override void ApplyChanges()
        {
            // Creates the boxes if CreateChildControls has not yet run in this request, so the
            // reads below never see null.
            EnsureChildControls();
            var wp = Part;
            wp.Localization = tbLocalization.Text;
            wp.RedirectUrl = tbRedirectUrl.Text;
            int days;
            // A non-numeric entry such as "ten" leaves DaysForRedirect unchanged, while the three
            // text settings are always overwritten.
            if (int.TryParse(tbDaysForRedirect.Text, out days))
                wp.DaysForRedirect = days;
            wp.MessageTemplate = tbMessageTemplate.Text;
            // Called last, so the part rebuilds with all the new values in place.
            wp.RefreshState();
        }
    }

    /// <summary>The About tool part: product name, version and licence state.</summary>
    public class AboutToolpart : ToolPart
    {
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            var service = new PasswordExpirationService();
            ProductInfoDto info = service.GetProductInfo();
            LicenseDto lic = service.GetLicense();
            // An activated or unlocked licence shows AboutLicenseActivated; otherwise the
            // licence's Message is shown.
            Controls.Add(new Literal { Text = "<div>" + info.name + " " + info.productVersion + "</div><div>" + (lic.IsActivated || lic.IsUnlocked ? lic.AboutLicenseActivated : lic.Message) + "</div>" });
        }
    }
}
