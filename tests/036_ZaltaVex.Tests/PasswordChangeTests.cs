using System;
using System.Collections;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.Tests.Common;
using SharePointHost;
using Xunit;

namespace Prirador.SharePoint.PasswordChangeWebpart.Tests
{
    /// <summary>
    /// The Password Change web part and its tool part. The licence check refuses here, so the form's tests begin behind
    /// it (the form the part builds after the check), against a small directory on a loopback port.
    /// </summary>
    public class PasswordChangeTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private static void Start()
        {
            HttpContext.Current = null;
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            var site = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/WebPartPage.aspx", ""), new HttpResponse(new StringWriter()));
            SPContext.Current = site;
            HttpContext.Current.Items["__PriradorPassResourcesList_"] = new ArrayList { "1033.English" };
        }

        private static object Call(object target, string method) { return target.GetType().GetMethod(method, Any).Invoke(target, null); }

        /// <summary>The form the part builds once the licence check has passed.</summary>
        private static T Behind<T>(T part) where T : PasswordChangeWebpart
        {
            Call(part, "CreateForm");
            typeof(Control).GetProperty("ChildControlsCreated", Any).SetValue(part, true);
            return part;
        }

        /// <summary>The form behind the licence check, filled in and submitted; returns the message it shows.</summary>
        private static string Submit(PasswordChangeWebpart part, string account, string oldPassword, string newPassword, string confirm = null)
        {
            Behind(part);
            ((TextBox)part.FindControl("txtAccount")).Text = account;
            ((TextBox)part.FindControl("txtOldPassword")).Text = oldPassword;
            ((TextBox)part.FindControl("txtNewPassword")).Text = newPassword;
            ((TextBox)part.FindControl("txtConfirmPassword")).Text = confirm ?? newPassword;
            Call(part, "ChangePassword");
            return ((Label)part.FindControl("lblMessage")).Text;
        }

        private static bool Binds(FakeDirectory directory, string password)
        {
            using (var entry = new DirectoryEntry("LDAP://127.0.0.1:" + directory.Port + "/" + FakeDirectory.Dn("jdoe"), FakeDirectory.Dn("jdoe"), password, AuthenticationTypes.None))
                // A search that reads its answer to the end: RefreshCache stops at the first entry, and disposing the entry while
                // the rest is still arriving lets Mono's LDAP reader thread die on the closed stream, which ends the test process.
                try { using (var search = new DirectorySearcher(entry, "(objectClass=*)", new string[0], SearchScope.Base)) search.FindOne(); return true; }
                catch (Exception) { return false; }
        }

        [Fact]
        public void SeededUserChangesThePasswordAndBindsWithTheNewOne()
        {
            Start();
            using (var directory = new FakeDirectory("jdoe", "Old-pass1"))
            {
                // An LDAP directory's account (uid), with the simple bind that the tool part sets for it.
                var part = new PasswordChangeWebpart { DomenNameOnly = directory.Server, HideDomainName = true, MinPasswordLength = 8, MinDigitsNumber = 1, AccountMode = 2, AuthentificationMode = 1 };
                Assert.Equal("PasswordChanged", Submit(part, "jdoe", "Old-pass1", "New-pass2"));
                Assert.True(Binds(directory, "New-pass2"));
                Assert.False(Binds(directory, "Old-pass1"));
                Assert.Equal("PasswordChangeError", Submit(new PasswordChangeWebpart { DomenNameOnly = directory.Server, HideDomainName = true, AccountMode = 2, AuthentificationMode = 1 }, "jdoe", "wrong", "Other-pass3"));
                Assert.Equal("New-pass2", directory.Passwords[FakeDirectory.Dn("jdoe")]);
            }
        }

        /// <summary>The account mode names the attribute the account is looked up by; the authentication mode, the user's bind.</summary>
        [Fact]
        public void TheAccountAndAuthenticationModesChooseTheLookupAndTheBind()
        {
            Start();
            using (var directory = new FakeDirectory("jdoe", "Old-pass1"))
            {
                string Change(int accountMode, int authentificationMode, string account)
                {
                    while (directory.Requests.TryDequeue(out _)) { }
                    return Submit(new PasswordChangeWebpart { DomenNameOnly = directory.Server, HideDomainName = true, AllowDomainNameInUserName = true, AccountMode = accountMode, AuthentificationMode = authentificationMode },
                        account, directory.Passwords[FakeDirectory.Dn("jdoe")], "Next-pass" + accountMode + authentificationMode);
                }
                // A domain logon name, Windows authentication: the account is looked up by sAMAccountName and the user binds with the name as typed.
                Assert.Equal("PasswordChangeError", Change(0, 0, "EXAMPLE\\jdoe")); // this directory binds distinguished names only
                Assert.Contains(directory.Requests, r => r.StartsWith("search ") && r.Contains("sAMAccountName") && !r.Contains("uid"));
                Assert.Contains("bind EXAMPLE\\jdoe", directory.Requests);
                // A user principal name, a simple bind: looked up by userPrincipalName, bound by its distinguished name.
                Assert.Equal("PasswordChanged", Change(1, 1, "jdoe@example.test"));
                Assert.Contains(directory.Requests, r => r.StartsWith("search ") && r.Contains("userPrincipalName"));
                Assert.Contains("bind " + FakeDirectory.Dn("jdoe"), directory.Requests);
                Assert.Equal("Next-pass11", directory.Passwords[FakeDirectory.Dn("jdoe")]);
            }
        }

        [Fact]
        public void PolicyConfirmationAndCaptchaStopTheChange()
        {
            Start();
            var part = new PasswordChangeWebpart { MinPasswordLength = 6, MaxPasswordLength = 10, MinDigitsNumber = 1, MinUpperCaseLetters = 1, MinLowerCaseLetters = 1, MinNonAlphaNumeric = 1 };
            Assert.Equal("MinPasswordLength", Policy(part, "Ab1-"));
            Assert.Equal("MaxPasswordLength", Policy(part, "Abcdefgh1-xyz"));
            Assert.Equal("MinDigitsNumber", Policy(part, "Abcdef-"));
            Assert.Equal("MinUpperCaseLetters", Policy(part, "abcde1-"));
            Assert.Equal("MinLowerCaseLetters", Policy(part, "ABCDE1-"));
            Assert.Equal("MinNonAlphanumericCharacters", Policy(part, "Abcde12"));
            Assert.Null(Policy(part, "Abcde1-"));
            Assert.Equal("MinDigitsNumber", Submit(part, "jdoe", "x", "Abcdef-"));
            Assert.Equal("PasswordsDoNotMatch", Submit(new PasswordChangeWebpart(), "jdoe", "x", "a", "b"));
            Assert.Equal("AllowDomainNameInUserName", Submit(new PasswordChangeWebpart(), "EXAMPLE\\jdoe", "x", "a"));
            var guarded = new PasswordChangeWebpart { ShowCaptcha = true };
            Behind(guarded);
            Call(guarded, "OnPreRender", EventArgs.Empty);
            Assert.StartsWith("data:image/png;base64,", ((System.Web.UI.WebControls.Image)guarded.FindControl("imgCaptcha")).ImageUrl);
            ((TextBox)guarded.FindControl("txtCaptcha")).Text = "nope";
            Call(guarded, "ChangePassword");
            Assert.Equal("WrongCaptcha", ((Label)guarded.FindControl("lblMessage")).Text);
        }

        private static string Policy(PasswordChangeWebpart part, string password) { return (string)typeof(PasswordChangeWebpart).GetMethod("CheckPolicy", Any).Invoke(part, new object[] { password }); }

        private static void Call(object target, string method, object argument) { target.GetType().GetMethod(method, Any).Invoke(target, new[] { argument }); }

        [Fact]
        public void ToolPartStoresTheSettingsAndRefreshesThePart()
        {
            Start();
            var part = Behind(new PasswordChangeWebpart { ID = "WebPart1" });
            var tool = new MainToolPart();
            typeof(Microsoft.SharePoint.WebPartPages.ToolPart).GetMethod("SetWebPartToEdit", Any).Invoke(tool, new object[] { part });
            tool.SyncChanges();
            var boxes = tool.Controls.OfType<TextBox>().ToArray(); // domain, policy, min/max length, digits, lower, upper, non-alphanumeric
            var lists = tool.Controls.OfType<RadioButtonList>().ToArray();
            lists[0].SelectedIndex = 2;
            lists[1].SelectedIndex = 0;
            boxes[0].Text = "127.0.0.1:389/dc=example,dc=test";
            boxes[1].Text = "At least 8 characters";
            boxes[2].Text = "8";
            boxes[3].Text = "0";
            boxes[4].Text = "abc";
            tool.Controls.OfType<CheckBox>().Last().Checked = true;
            tool.ApplyChanges();
            Assert.Equal(2, part.AccountMode);
            Assert.Equal(1, part.AuthentificationMode);
            Assert.Equal("127.0.0.1:389/dc=example,dc=test", part.DomenNameOnly);
            Assert.Equal("At least 8 characters", part.PolicyText);
            Assert.Equal(8, part.MinPasswordLength);
            Assert.Equal(-1, part.MaxPasswordLength);
            Assert.Equal(-1, part.MinDigitsNumber);
            Assert.Equal("1033.English", part.Localization);
            Assert.True(part.ShowCaptcha);
            Assert.Empty(part.Controls.Cast<Control>());
        }

        [Fact]
        public void HostActivationRegistersTheProduct()
        {
            Start();
            var reg = HostRuntime.Features.Single(f => f.ReceiverType == typeof(PriradorFeatureRegReceiver));
            Assert.True(HostRuntime.IsActivated(reg));
            Assert.Contains("Prirador.SharePoint.PasswordChangeWebpart.wsp", SPFarm.Local.Properties["TORBEREL_LICENSED_PRODUCTS"] as string);
        }

        /// <summary>The web part and its tool part once through the host's own web server.</summary>
        [Fact]
        public void HostShowsTheBannerAndTheToolPartInEditMode()
        {
            var path = "/WebPartPage.aspx?type=" + HttpUtility.UrlEncode(typeof(PasswordChangeWebpart).AssemblyQualifiedName);
            // The host's /_layouts (a link into 14\ in the host's own folder): the part's language files.
            var languages = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSite", "_layouts", "15", "Prirador.SharePoint.PasswordChangeWebpart");
            HostSite.Url.ToString();
            Directory.CreateDirectory(languages);
            File.Copy(Path.Combine(HostRoot, "14", "TEMPLATE", "LAYOUTS", "15", "Prirador.SharePoint.PasswordChangeWebpart", "1033.English.xml"), Path.Combine(languages, "1033.English.xml"), true);
            Assert.Contains("Your License of Prirador Password Change for SharePoint 2019 is expired", HostSite.Get(path));
            var edit = HostSite.Get(path + "&edit=1");
            Assert.Contains("Password validation options", edit);
            Assert.Contains("1033.English", edit);
            Assert.Contains("Password validation options", HostSite.Post(path + "&edit=1", edit, null, "Apply", "Apply"));
        }
    }
}
