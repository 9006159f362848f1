/*
 * A SharePoint web part that lets a user reset a directory password. It builds a form with the
 * account, then either security answers or a mailed code, and an optional captcha; it checks the
 * input against the account's directory entry and writes a generated password back over LDAP.
 * Captcha texts and mailed codes stay in a static server-side dictionary under random tokens; only
 * the tokens travel in view state. The form is built after a licence check in CreateChildControls,
 * a new captcha is issued in OnPreRender, and the Reset button runs Reset and shows its message.
 * Settings are shared personalizable properties edited by the tool parts, and RefreshState
 * rebuilds the form after they change.
 */
namespace Prirador.SharePoint.PasswordResetWebpart
{
    using System;
    using System.Collections.Concurrent;
    using System.ComponentModel;
    using System.DirectoryServices;
    using System.Linq;
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebPartPages;
    using ZaltaVex.Licensing.v3;

    /// <summary>
    /// The password reset form, written from its callers (defined nowhere): the properties the settings tool part sets
    /// and reads, RefreshState, License, Localization and the captcha URL. Mode 0: the user answers the security
    /// questions (checked against the directory attributes ADCustomField1..3); mode 1: a confirmation code is mailed
    /// to the account's mail. Then a generated password is written to the account over LDAP and shown or mailed.
    /// </summary>
    public class PasswordResetWebpart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// Set by CreateForm. code stays null outside mode 1 and captcha stays null without
        /// ShowCaptcha, and the click handlers test for that.
        /// </summary>
        private TextBox account, code, captcha;
        private TextBox[] answers;
        private Label message;
        private LiteralControl captchaImage;

        /// <summary>Captcha answers and mailed codes by a token, kept on the server: the view state carries only the token.</summary>
        private static readonly ConcurrentDictionary<string, string> Kept = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Mode 0 with an account name binds with AccountNameText and PasswordText; any other value
        /// binds with the default credentials.
        /// </summary>
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public int AuthentificationMode { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public int Mode { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public bool ConfirmationEmailMessage { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string DomainNameText { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string AccountNameText { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string PasswordText { get; set; }
        /// <summary>
        /// Semicolon-separated path fragments; when set, only accounts whose LDAP path contains one
        /// of them may be reset.
        /// </summary>
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string AllowResetFromOUs { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string Localization { get; set; } = "1033.English";
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string PageRedirectUrl { get; set; } = "";
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public bool ShowPassToUser { get; set; } = true;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public bool ShowCaptcha { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public bool UnlockAccount { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public bool EnableAccount { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public bool UserLogonChangePassword { get; set; }
        /// <summary>
        /// When set, Reset refuses accounts whose mail attribute is missing or malformed.
        /// </summary>
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public bool ValidUser { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string Question1 { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string Question2 { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string Question3 { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string ADCustomField1 { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string ADCustomField2 { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string ADCustomField3 { get; set; }
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string Subject { get; set; } = "Password reset";
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string EmailConfirmMessage { get; set; } = "Your confirmation code: {0}";
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public string EmailMessage { get; set; } = "Your new password: {0}";
        /// <summary>
        /// Values of zero or less fall back to 10 in Reset.
        /// </summary>
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public int PasswordLengthProperty { get; set; } = 10;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public bool IncludeLettersToPassword { get; set; } = true;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public bool IncludeUpperLettersToPassword { get; set; } = true;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public bool IncludeDigitsToPassword { get; set; } = true;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)] public bool IncludeSpecSignsToPassword { get; set; }

        public SecureLicense License { get; set; }

        public override ToolPart[] GetToolParts()
        {
            // The standard web part tool part first, then the settings and About parts.
            return new ToolPart[] { new WebPartToolPart(), new SettingsToolPart(), new AboutToolPart() };
        }

        /// <summary>Builds the form again after the settings changed.</summary>
        public void RefreshState()
        {
            // Clearing both the flag and the controls makes EnsureChildControls run
            // CreateChildControls again with the current settings.
            ChildControlsCreated = false;
            Controls.Clear();
            EnsureChildControls();
        }

        protected override void CreateChildControls()
        {
            PriradorHelper.AddCurrentLocalizationToContext(Localization);
            // When the licence check fails, the part stays empty and no form fields exist.
            if (!PriradorHelper.CheckLicense(this, true)) return;
            CreateForm();
        }

        /// <summary>The form behind the licence check.</summary>
        internal void CreateForm()
        {
            Controls.Add(new LiteralControl(PriradorHelper.GetResourceString("AccountNameText") + " "));
            Controls.Add(account = new TextBox { ID = "account" });
            var questions = new[] { Question1, Question2, Question3 };
            answers = new TextBox[3];
            // Answer boxes are created only in mode 0 and only for non-empty questions. answers
            // keeps all three slots, with null for a skipped question, so slot i still lines up
            // with the matching ADCustomField.
            for (var i = 0; i < 3 && Mode == 0; i++)
                if (!string.IsNullOrEmpty(questions[i]))
                {
                    Controls.Add(new LiteralControl("<br/>" + HttpUtility.HtmlEncode(questions[i]) + " "));
                    Controls.Add(answers[i] = new TextBox { ID = "answer" + i });
                }
            if (Mode == 1)
            {
                Controls.Add(new LiteralControl("<br/>Code "));
                Controls.Add(code = new TextBox { ID = "code" });
                var send = new Button { ID = "send", Text = "Send code" };
                send.Click += (s, e) => SendCode(account.Text);
                Controls.Add(send);
            }
            if (ShowCaptcha)
            {
                Controls.Add(captchaImage = new LiteralControl());
                Controls.Add(captcha = new TextBox { ID = "captcha" });
            }
            var reset = new Button { ID = "reset", Text = "Reset password" };
            // Boxes that were not created are passed as null, and answers becomes a three-element
            // array that may contain nulls. The returned message is HTML-encoded before display.
            reset.Click += (s, e) => message.Text = HttpUtility.HtmlEncode(Reset(account.Text, answers.Select(a => a == null ? null : a.Text).ToArray(), code == null ? null : code.Text, captcha == null ? null : captcha.Text));
            Controls.Add(new LiteralControl("<br/>"));
            Controls.Add(reset);
            Controls.Add(new LiteralControl("<br/>"));
            Controls.Add(message = new Label { ID = "message" });
        }

        /// <summary>A new captcha for each rendering: its answer stays on the server under the token that the form carries.</summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // The captcha box exists only when ShowCaptcha was set at build time, so without it
            // nothing is kept.
            if (captchaImage == null) return;
            KeptValue("captcha", true); // the last one, left unanswered
            // Five characters drawn from upper-case letters and the digits 2 to 9.
            var text = NewPassword(5, false, true, true, false);
            // Only the token goes into view state; the answer stays in Kept.
            ViewState["captcha"] = Keep(text);
            captchaImage.Text = string.Format("<br/><img alt='' src='{0}' /> ", CaptchaUrl(text));
        }

        private static string Keep(string value)
        {
            // The token is 32 hex digits from a new GUID.
            var token = Guid.NewGuid().ToString("N");
            Kept[token] = value;
            return token;
        }

        /// <summary>The value kept under the form's token (taken from the server when remove is set), or null.</summary>
        private string KeptValue(string key, bool remove)
        {
            var token = ViewState[key] as string;
            string value;
            // Gives null when the form has no token or the server holds nothing under it. With
            // remove, the entry is taken out, so the same token cannot be matched twice.
            return token != null && (remove ? Kept.TryRemove(token, out value) : Kept.TryGetValue(token, out value)) ? value : null;
        }

        internal static string CaptchaUrl(string text)
        {
            // The text is encrypted with CaptchaCrypto and Base64-encoded, then URL-encoded
            // because Base64 contains '+', '/' and '='.
            return "/_layouts/15/Prirador.PasswordResetWebpart/GetCaptcha.ashx?CaptchaText=" + HttpUtility.UrlEncode(Convert.ToBase64String(CaptchaCrypto.EncryptToBytes(text)));
        }

        private DirectoryEntry Root()
        {
            var path = "LDAP://" + DomainNameText;
            return AuthentificationMode == 0 && !string.IsNullOrEmpty(AccountNameText)
                ? new DirectoryEntry(path, AccountNameText, PasswordText, AuthenticationTypes.None) : new DirectoryEntry(path);
        }

        /// <summary>The account's directory entry (by uid or sAMAccountName), or null.</summary>
        internal DirectoryEntry FindUser(string login)
        {
            // Matches the login against either uid or sAMAccountName after escaping, and FindOne
            // returns the first hit or null.
            var searcher = new DirectorySearcher(Root(), string.Format("(|(uid={0})(sAMAccountName={0}))", Escape(login)));
            var result = searcher.FindOne();
            return result == null ? null : result.GetDirectoryEntry();
        }

        private static string Escape(string value)
        {
            var text = new StringBuilder();
            // The characters '*', '(', ')', '\' and NUL become a backslash and two hex digits, as
            // LDAP filters require, so "a*b" becomes "a\2ab". A null login becomes an empty
            // string.
            foreach (var c in value ?? "") text.Append("*()\\\0".IndexOf(c) >= 0 ? "\\" + ((int)c).ToString("x2") : c.ToString());
            return text.ToString();
        }

        private static string Attribute(DirectoryEntry user, string name)
        {
            // Gives the attribute's first value as a string, or null when no name is configured or
            // the attribute is absent.
            return string.IsNullOrEmpty(name) || user.Properties[name].Count == 0 ? null : Convert.ToString(user.Properties[name][0]);
        }

        /// <summary>Mails a confirmation code to the account's mail (mode 1); the code is kept for the reset.</summary>
        internal void SendCode(string login)
        {
            var user = FindUser(login);
            var mail = user == null ? null : Attribute(user, "mail");
            // No account or no mail attribute shows a message and sends nothing.
            if (mail == null) { if (message != null) message.Text = "Unknown account."; return; }
            // A six-character code drawn only from the digits 2 to 9.
            var confirmation = NewPassword(6, false, false, true, false);
            ViewState["code"] = Keep(login + "\n" + confirmation); // the code is good for the account it was mailed to
            SPUtility.SendEmail(SPContext.Current.Web, false, false, mail, Subject, string.Format(EmailConfirmMessage, confirmation));
        }

        /// <summary>
        /// Checks the captcha, the OU, the account's mail (when ValidUser is set) and the answers (or the mailed code); then writes a new password to the account over
        /// LDAP (Mono's DirectoryEntry.Invoke("SetPassword") is not implemented), unlocks or enables it if set, and shows
        /// or mails the password. Returns the message for the user.
        /// </summary>
        internal string Reset(string login, string[] given, string givenCode, string givenCaptcha)
        {
            // The kept captcha is removed whether or not it matches, so each picture allows one
            // attempt. The comparison ignores case.
            if (ShowCaptcha && !string.Equals(givenCaptcha, KeptValue("captcha", true), StringComparison.OrdinalIgnoreCase)) return "The code in the picture does not match.";
            var user = FindUser(login);
            if (user == null) return "Unknown account.";
            // Empty pieces are skipped and matching ignores case. With "OU=Staff; OU=Temp", any
            // path that contains "OU=Staff" or "OU=Temp" anywhere passes.
            if (!string.IsNullOrEmpty(AllowResetFromOUs) && !AllowResetFromOUs.Split(';').Any(ou => ou.Trim().Length > 0 && user.Path.IndexOf(ou.Trim(), StringComparison.OrdinalIgnoreCase) >= 0))
                return "This account may not be reset here.";
            if (ValidUser && !ValidMail(Attribute(user, "mail"))) return "This account has no valid e-mail address.";
            // Mode 0 compares each configured field's first value with the matching answer,
            // ignoring case, and skips slots whose field is empty. Any other mode checks the
            // mailed code: the kept value is read without removal, so a wrong code can be tried
            // again, and it is removed only once it matches.
            if (Mode == 0)
            {
                var fields = new[] { ADCustomField1, ADCustomField2, ADCustomField3 };
                for (var i = 0; i < 3; i++)
                    if (!string.IsNullOrEmpty(fields[i]) && !string.Equals(Attribute(user, fields[i]), given == null ? null : given[i], StringComparison.OrdinalIgnoreCase))
                        return "The answers do not match.";
            }
            else if (string.IsNullOrEmpty(givenCode) || login + "\n" + givenCode != KeptValue("code", false)) return "The confirmation code does not match.";
            else KeptValue("code", true);

            // A configured length of zero or less falls back to 10 characters.
            var password = NewPassword(PasswordLengthProperty > 0 ? PasswordLengthProperty : 10, IncludeLettersToPassword, IncludeUpperLettersToPassword, IncludeDigitsToPassword, IncludeSpecSignsToPassword);
            // The new value is only staged here; nothing reaches the directory until
            // CommitChanges.
            user.Properties["userPassword"].Value = password;
            // A lockoutTime of 0 clears the account's lockout.
            if (UnlockAccount && user.Properties.Contains("lockoutTime")) user.Properties["lockoutTime"].Value = "0";
            // Clears bit 2 of userAccountControl, the disabled flag, so 514 becomes 512.
            if (EnableAccount && user.Properties.Contains("userAccountControl")) user.Properties["userAccountControl"].Value = (Convert.ToInt32(user.Properties["userAccountControl"].Value) & ~2).ToString();
            // A pwdLastSet of 0 makes the user choose a new password at the next logon.
            if (UserLogonChangePassword && user.Properties.Contains("pwdLastSet")) user.Properties["pwdLastSet"].Value = "0";
            user.CommitChanges();
            var mail = Attribute(user, "mail");
            if (ConfirmationEmailMessage && mail != null)
                SPUtility.SendEmail(SPContext.Current.Web, false, false, mail, Subject, string.Format(EmailMessage, password));
            // Redirects with endResponse false, so the method still returns its message.
            if (!string.IsNullOrEmpty(PageRedirectUrl) && HttpContext.Current != null) HttpContext.Current.Response.Redirect(PageRedirectUrl, false);
            return ShowPassToUser ? "Your new password: " + password : "Your password was reset and mailed to you.";
        }

        private static bool ValidMail(string mail)
        {
            // The parsed address must equal the input exactly, so a form with a display name such
            // as "Name <user@host>" fails. A null input or a FormatException also gives false.
            try { return mail != null && new System.Net.Mail.MailAddress(mail).Address == mail; }
            catch (FormatException) { return false; }
        }

        internal static string NewPassword(int length, bool letters, bool upper, bool digits, bool signs)
        {
            var pool = (letters ? "abcdefghijkmnpqrstuvwxyz" : "") + (upper ? "ABCDEFGHJKLMNPQRSTUVWXYZ" : "") + (digits ? "23456789" : "") + (signs ? "!#$%&*+-=?@" : "");
            // With every option off, the pool falls back to lower-case letters and digits.
            if (pool.Length == 0) pool = "abcdefghijkmnpqrstuvwxyz23456789";
            var bytes = new byte[length];
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(bytes);
            // Each random byte picks pool[b % pool.Length]. With the 8-digit pool, the byte 203
            // gives index 203 % 8 = 3, which is '5'.
            return new string(bytes.Select(b => pool[b % pool.Length]).ToArray());
        }
    }
}
