using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.DirectoryServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.PasswordChangeWebpart
{
    /// <summary>
    /// The password change form, written from its callers (MainToolPart, VLicense, LocalizationHelper): the account, the
    /// old and the new password. The directory is "LDAP://" + the domain (the setting DomenNameOnly when the domain field
    /// is hidden). AccountMode is the kind of account named: 0 an Active Directory logon name (sAMAccountName), 1 a user
    /// principal name (account@domain), 2 an account of another LDAP directory (uid), which takes only a simple bind (so
    /// the tool part sets AuthentificationMode 1 with it). AuthentificationMode is how the user's own bind, with the old
    /// password, authenticates: 0 Windows (Secure, with the name as typed), 1 a simple bind with the account's
    /// distinguished name, 2 that simple bind over SSL.
    /// </summary>
    [ToolboxItem(false)]
    public class PasswordChangeWebpart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>The directory attribute that names the account, by AccountMode.</summary>
        private static readonly string[] AccountAttributes = { "sAMAccountName", "userPrincipalName", "uid" };

        /// <summary>Captcha codes by token, kept on the server.</summary>
        private static readonly ConcurrentDictionary<string, string> Captchas = new ConcurrentDictionary<string, string>();

        [Personalizable(PersonalizationScope.Shared)] public int AccountMode { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public int AuthentificationMode { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string DomenNameOnly { get; set; } = "";
        [Personalizable(PersonalizationScope.Shared)] public string PolicyText { get; set; } = "";
        [Personalizable(PersonalizationScope.Shared)] public string Localization { get; set; } = "1033.English";
        [Personalizable(PersonalizationScope.Shared)] public bool HideDomainName { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public bool AllowDomainNameInUserName { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public bool ShowCaptcha { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public int MinPasswordLength { get; set; } = -1;
        [Personalizable(PersonalizationScope.Shared)] public int MaxPasswordLength { get; set; } = -1;
        [Personalizable(PersonalizationScope.Shared)] public int MinDigitsNumber { get; set; } = -1;
        [Personalizable(PersonalizationScope.Shared)] public int MinUpperCaseLetters { get; set; } = -1;
        [Personalizable(PersonalizationScope.Shared)] public int MinLowerCaseLetters { get; set; } = -1;
        [Personalizable(PersonalizationScope.Shared)] public int MinNonAlphaNumeric { get; set; } = -1;

        public SecureLicense License { get; set; }

        private TextBox txtAccount, txtDomain, txtOldPassword, txtNewPassword, txtConfirmPassword, txtCaptcha;
        private HiddenField hfCaptcha;
        private System.Web.UI.WebControls.Image imgCaptcha;
        private Label lblMessage;

        public override ToolPart[] GetToolParts()
        {
            return new ToolPart[] { new WebPartToolPart(), new MainToolPart() };
        }

        /// <summary>The settings changed: the form is built again from them.</summary>
        public void RefreshState()
        {
            Controls.Clear();
            ChildControlsCreated = false;
        }

        protected override void CreateChildControls()
        {
            LocalizationHelper.SetLocalization(Localization);
            if (LocalizationHelper.CheckLicense(this, true))
                CreateForm();
        }

        private void CreateForm()
        {
            Controls.Add(new LiteralControl("<table>"));
            txtAccount = Field("UserName", "txtAccount", TextBoxMode.SingleLine);
            txtDomain = Field("DomainLabel", "txtDomain", TextBoxMode.SingleLine);
            txtDomain.Text = DomenNameOnly;
            txtDomain.Parent.Visible = !HideDomainName;
            txtOldPassword = Field("OldPassword", "txtOldPassword", TextBoxMode.Password);
            txtNewPassword = Field("NewPassword", "txtNewPassword", TextBoxMode.Password);
            txtConfirmPassword = Field("ConfirmPassword", "txtConfirmPassword", TextBoxMode.Password);
            if (ShowCaptcha)
            {
                txtCaptcha = Field("Captcha", "txtCaptcha", TextBoxMode.SingleLine);
                imgCaptcha = new System.Web.UI.WebControls.Image { ID = "imgCaptcha" };
                hfCaptcha = new HiddenField { ID = "hfCaptcha" };
                txtCaptcha.Parent.Controls.AddAt(2, imgCaptcha);
                txtCaptcha.Parent.Controls.AddAt(3, hfCaptcha);
            }
            Controls.Add(new LiteralControl("</table>"));
            var change = new Button { ID = "btnChange", Text = LocalizationHelper.GetLocalizedString("ChangePassword") };
            change.Click += (s, e) => ChangePassword();
            Controls.Add(change);
            lblMessage = new Label { ID = "lblMessage" };
            Controls.Add(lblMessage);
            Controls.Add(new LiteralControl("<div>" + PolicyText + "</div>"));
        }

        /// <summary>A row of the form: its label (a resource key) and its text box.</summary>
        private TextBox Field(string labelKey, string id, TextBoxMode mode)
        {
            var row = new PlaceHolder();
            var box = new TextBox { ID = id, TextMode = mode };
            row.Controls.Add(new LiteralControl("<tr><td>" + LocalizationHelper.GetLocalizedString(labelKey) + "</td><td>"));
            row.Controls.Add(box);
            row.Controls.Add(new LiteralControl("</td></tr>"));
            Controls.Add(row);
            return box;
        }

        /// <summary>A new captcha code for each rendering, drawn as an inline image; its token goes with the form.</summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (hfCaptcha == null) return;
            var random = new Random();
            var code = new string(Enumerable.Range(0, 5).Select(i => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[random.Next(32)]).ToArray());
            hfCaptcha.Value = Guid.NewGuid().ToString("N");
            Captchas[hfCaptcha.Value] = code;
            using (var bitmap = new Bitmap(110, 34))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.Lavender);
                for (var i = 0; i < 8; i++)
                    graphics.DrawLine(Pens.LightSteelBlue, random.Next(110), random.Next(34), random.Next(110), random.Next(34));
                using (var font = new Font(FontFamily.GenericSansSerif, 16, FontStyle.Bold))
                    graphics.DrawString(code, font, Brushes.Navy, 6, 4);
                bitmap.Save(stream, ImageFormat.Png);
                imgCaptcha.ImageUrl = "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
            }
        }

        private void ChangePassword()
        {
            var account = txtAccount.Text.Trim();
            var typed = account;
            var domain = HideDomainName ? DomenNameOnly : txtDomain.Text.Trim();
            string code;
            if (account.Contains("\\"))
            {
                if (!AllowDomainNameInUserName) { Show("AllowDomainNameInUserName"); return; }
                account = account.Substring(account.LastIndexOf('\\') + 1);
            }
            if (ShowCaptcha && !(Captchas.TryRemove(hfCaptcha.Value, out code) && string.Equals(code, txtCaptcha.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                Show("WrongCaptcha");
                return;
            }
            if (txtNewPassword.Text != txtConfirmPassword.Text) { Show("PasswordsDoNotMatch"); return; }
            var rule = CheckPolicy(txtNewPassword.Text);
            if (rule != null) { Show(rule); return; }
            try
            {
                ChangeDirectoryPassword(domain, account, txtOldPassword.Text, txtNewPassword.Text, AccountMode, AuthentificationMode, typed);
                Show("PasswordChanged");
            }
            catch (Exception ex)
            {
                PasswordChangeTrace.LogDiagnostic(ex.Message);
                Show("PasswordChangeError");
            }
        }

        private void Show(string key)
        {
            lblMessage.Text = LocalizationHelper.GetLocalizedString(key);
        }

        /// <summary>The first rule (its resource key) that the password breaks, or null; rules at -1 are off.</summary>
        internal string CheckPolicy(string password)
        {
            if (MinPasswordLength > 0 && password.Length < MinPasswordLength) return "MinPasswordLength";
            if (MaxPasswordLength > 0 && password.Length > MaxPasswordLength) return "MaxPasswordLength";
            if (MinDigitsNumber > 0 && password.Count(char.IsDigit) < MinDigitsNumber) return "MinDigitsNumber";
            if (MinUpperCaseLetters > 0 && password.Count(char.IsUpper) < MinUpperCaseLetters) return "MinUpperCaseLetters";
            if (MinLowerCaseLetters > 0 && password.Count(char.IsLower) < MinLowerCaseLetters) return "MinLowerCaseLetters";
            if (MinNonAlphaNumeric > 0 && password.Count(c => !char.IsLetterOrDigit(c)) < MinNonAlphaNumeric) return "MinNonAlphanumericCharacters";
            return null;
        }

        /// <summary>
        /// Finds the account in the directory by the attribute its account mode names, checks the old password by binding
        /// as the user as its authentication mode says (the Windows name is the account as typed) and writes the new one
        /// over that binding (the password attribute; Mono's DirectoryEntry has no ChangePassword).
        /// </summary>
        internal static void ChangeDirectoryPassword(string domain, string account, string oldPassword, string newPassword, int accountMode, int authentificationMode, string typed)
        {
            string path;
            var name = account.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29");
            var attribute = AccountAttributes[accountMode > 0 && accountMode < AccountAttributes.Length ? accountMode : 0];
            using (var root = new DirectoryEntry("LDAP://" + domain))
            using (var searcher = new DirectorySearcher(root, "(" + attribute + "=" + name + ")"))
            {
                var result = searcher.FindOne();
                if (result == null) throw new InvalidOperationException("No account " + account + " in " + domain);
                path = result.Path;
            }
            var dn = Uri.UnescapeDataString(new Uri(path).AbsolutePath.TrimStart('/'));
            var windows = authentificationMode == 0;
            using (var user = new DirectoryEntry(path, windows ? typed : dn, oldPassword,
                windows ? AuthenticationTypes.Secure : authentificationMode == 2 ? AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.None))
            {
                user.Properties["userPassword"].Value = newPassword;
                user.CommitChanges();
            }
        }
    }
}
