using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Prirador.Tests.Common;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.PasswordExpiration.Tests
{
    /// <summary>
    /// Password Expiration's jobs on the host's farm, with a fake directory holding DOMAIN\jdoe 5 days from expiry
    /// (42-day maximum, password set 37 days ago). The licence check refuses here: the UI tests begin behind it.
    /// </summary>
    public class PasswordExpirationTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private static readonly Assembly Part = typeof(PEJob).Assembly;

        private static FakeDirectory Directory()
        {
            return new FakeDirectory(new Dictionary<string, string> {
                { "sAMAccountName", "jdoe" }, { "cn", "John Doe" }, { "mail", "jdoe@example.test" },
                { "pwdLastSet", DateTime.Now.AddDays(-37).AddHours(-1).ToFileTime().ToString() },
                { "maxPwdAge", (-TimeSpan.FromDays(42).Ticks).ToString() } });
        }

        /// <summary>The host's farm, the current user DOMAIN\jdoe, and the settings pointing at the directory and the SMTP sink.</summary>
        private static SPWeb Start(int ldapPort, int smtpPort, int secondNotice = 7, int dailyNotice = 5)
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            var web = HostRuntime.Site.RootWeb;
            web.CurrentUser = web.EnsureUser("DOMAIN\\jdoe");
            SPContext.Current = new SPContext(HostRuntime.Site, web);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/default.aspx", ""), new HttpResponse(new StringWriter()));
            Part.GetType("Prirador.SharePoint.PasswordExpiration.PassExpirationHelper").GetMethod("SaveSettings", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] {
                "127.0.0.1:" + ldapPort, "DOMAIN\\admin", "secret", 1, "127.0.0.1", smtpPort, "it", "secret", 0, "IT", "it@example.test",
                14, secondNotice, dailyNotice, "", "Password expires", "Dear {UserDisplayName}, {DaysLeft} days left", "", "0", "", "0:0", true, "" });
            return web;
        }

        [Fact]
        public void JobMailsAUserFiveDaysFromExpiryOnce()
        {
            var sink = new TcpListener(IPAddress.Loopback, 0);
            sink.Start();
            using (var directory = Directory())
            {
                Start(directory.Port, ((IPEndPoint)sink.LocalEndpoint).Port);
                var mails = new System.Collections.Concurrent.ConcurrentQueue<string>();
                Task.Run(() => { try { while (true) mails.Enqueue(ReceiveOneMail(sink)); } catch { } });
                var job = new PEJob(HostRuntime.Site.WebApplication);
                job.Execute(Guid.Empty);
                job.Execute(Guid.Empty);
                job.Execute(Guid.Empty);
                Assert.Single(mails);
                Assert.Contains("RCPT TO:<jdoe@example.test>", mails.Single());
            }
            sink.Stop();
        }

        [Fact]
        public void JobMailsTheFirstNoticeOnceWhenNoLaterNoticeIsSet()
        {
            var sink = new TcpListener(IPAddress.Loopback, 0);
            sink.Start();
            using (var directory = Directory())
            {
                Start(directory.Port, ((IPEndPoint)sink.LocalEndpoint).Port, 0, 0);
                var mails = new System.Collections.Concurrent.ConcurrentQueue<string>();
                Task.Run(() => { try { while (true) mails.Enqueue(ReceiveOneMail(sink)); } catch { } });
                var job = new PEJob(HostRuntime.Site.WebApplication);
                for (int run = 0; run < 4; run++)
                    job.Execute(Guid.Empty);
                Assert.Single(mails);
            }
            sink.Stop();
        }

        [Fact]
        public void FailedSmtpMailLeavesTheProcessSecurityProtocolAsItWas()
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            var before = ServicePointManager.SecurityProtocol;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                var send = Part.GetType("Prirador.SharePoint.PasswordExpiration.EmailSender").GetMethod("SendSmtpEmail", BindingFlags.NonPublic | BindingFlags.Static);
                var args = new object[] { "jdoe@example.test", "Password expires", "5 days left", null, "127.0.0.1", port, "it", "secret", 2, "IT", "it@example.test", null };
                Assert.False((bool)send.Invoke(null, args));
                Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
            }
            finally { ServicePointManager.SecurityProtocol = before; }
        }

        [Fact]
        public void FeatureActivationCreatesTheJobAndDeactivationDeletesIt()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            var jobs = HostRuntime.Site.WebApplication.JobDefinitions;
            Assert.Single(jobs.Cast<Microsoft.SharePoint.Administration.SPJobDefinition>(), j => j.Name == FeatureActivator.JobName);
            var feature = HostRuntime.Features.Single(f => f.ReceiverType == typeof(FeatureActivator));
            HostRuntime.Site.Features.Remove(feature.Id);
            Assert.DoesNotContain(jobs.Cast<Microsoft.SharePoint.Administration.SPJobDefinition>(), j => j.Name == FeatureActivator.JobName);
        }

        [Fact]
        public void ServiceGivesTheUsersDaysLeftAndRefusesTheLicence()
        {
            using (var directory = Directory())
            {
                Start(directory.Port, 25);
                var service = new PasswordExpirationService();
                var user = service.GetUser();
                Assert.Equal("jdoe", user.AccountName);
                Assert.Equal(5, user.PassLiveDays);
                Assert.NotEmpty(service.GetPasswordExpirationMessage());
                Assert.False(service.GetLicense().IsActivated);
                Assert.Equal("Prirador.SharePoint.PasswordExpiration", service.GetProductInfo().name);
            }
        }

        [Fact]
        public void WarningControlShowsTheMessageAndRedirectsWithinTheDays()
        {
            using (var directory = Directory())
            {
                Start(directory.Port, 25);
                var control = new VPEWUserControl();
                var label = new Label();
                typeof(VPEWUserControl).GetField("lbMessage", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(control, label);
                control.Properties = new Dictionary<string, object> { { "RURL", "http://127.0.0.1:8080/change.aspx" }, { "DTR", 7 }, { "MT", "{0}: {2} days" } };
                var page = new Page();
                typeof(Page).GetField("_response", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, HttpContext.Current.Response);
                page.Controls.Add(control);
                control.Page = page;
                typeof(VPEWUserControl).GetMethod("OnPreRender", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
                Assert.Equal("jdoe: 5 days", label.Text);
                Assert.Equal("http://127.0.0.1:8080/change.aspx", HttpContext.Current.Response.RedirectLocation);
            }
        }

        [Fact]
        public void SettingsControlTestsTheDomainConnectionAndSaves()
        {
            using (var directory = Directory())
            {
                Start(directory.Port, 25);
                var control = new PESControl();
                foreach (var field in typeof(PESControl).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                    field.SetValue(control, Activator.CreateInstance(field.FieldType));
                Func<string, object> get = name => typeof(PESControl).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control);
                ((TextBox)get("tbDomainName")).Text = "127.0.0.1:" + directory.Port;
                ((TextBox)get("tbDomainLogin")).Text = "DOMAIN\\admin";
                ((TextBox)get("tbDomainPass")).Text = "secret";
                ((TextBox)get("tbFirstNotificationDays")).Text = "10";
                ((RadioButtonList)get("rblSMTPType")).Items.Add("0");
                ((RadioButtonList)get("rblSMTPType")).SelectedValue = "0";
                ((DropDownList)get("ddlPNH")).Items.Add("8");
                ((DropDownList)get("ddlPNM")).Items.Add("30");
                typeof(PESControl).GetMethod("btnTestDConnection_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { null, EventArgs.Empty });
                Assert.Equal("Success", ((Label)get("lbTestDConnectionResult")).Text);
                typeof(PESControl).GetMethod("SaveSettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, null);
                var settings = (Dictionary<string, object>)Part.GetType("Prirador.SharePoint.PasswordExpiration.PassExpirationHelper").GetMethod("LoadSettings", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { HostRuntime.Site.ID });
                Assert.Equal("127.0.0.1:" + directory.Port, settings["VDServer"]);
                Assert.Equal(10d, Convert.ToDouble(settings["VFirstNoticationDays"]));
                Assert.Equal("8:30", settings["VPreferableSendingTime"]);
            }
        }

        /// <summary>The settings control with its own controls (the choices its stored settings name) and its view state tracked, as in a page.</summary>
        private static PESControl SettingsForm(string smtpType)
        {
            var control = new PESControl();
            foreach (var field in typeof(PESControl).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                field.SetValue(control, Activator.CreateInstance(field.FieldType));
            Func<string, ListControl> list = name => (ListControl)typeof(PESControl).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control);
            foreach (var choice in new[] { "rblSMTPType:0", "rblSMTPType:1", "rblSCType:0", "ddlPNH:8", "ddlPNM:30", "rblEmailCopyOptions:0" })
                list(choice.Split(':')[0]).Items.Add(choice.Split(':')[1]);
            list("rblSMTPType").SelectedValue = smtpType;
            list("rblSCType").SelectedValue = "0";
            typeof(Control).GetMethod("TrackViewState", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, null);
            return control;
        }

        /// <summary>
        /// The settings page's view state holds neither the stored passwords nor a directory password typed and tested; a save
        /// with the boxes empty takes the tested one and the stored SMTP one (the stored ones when the server's cache has lost them).
        /// </summary>
        [Fact]
        public void SettingsControlKeepsThePasswordsOutOfTheViewState()
        {
            using (var directory = Directory())
            {
                Start(directory.Port, 25);
                var form = SettingsForm("0");
                Func<string, object[], object> call = (name, args) => typeof(PESControl).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
                call("LoadSettings", null);
                ((TextBox)typeof(PESControl).GetField("tbDomainPass", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text = "Typed42";
                call("btnTestDConnection_Click", new object[] { null, EventArgs.Empty });
                var saved = call("SaveViewState", null);
                var page = new StringWriter();
                new LosFormatter().Serialize(page, saved);
                var sent = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(page.ToString()));
                Assert.DoesNotContain("secret", sent);
                Assert.DoesNotContain("Typed42", sent);
                foreach (var cacheLost in new[] { false, true })
                {
                    if (cacheLost) foreach (var key in HttpRuntime.Cache.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key).ToList()) HttpRuntime.Cache.Remove(key);
                    form = SettingsForm("1");
                    call("LoadViewState", new[] { saved });
                    call("SaveSettings", null);
                    var settings = (Dictionary<string, object>)Part.GetType("Prirador.SharePoint.PasswordExpiration.PassExpirationHelper").GetMethod("LoadSettings", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { HostRuntime.Site.ID });
                    Assert.Equal("Typed42", settings["VDPass"]);
                    Assert.Equal("secret", settings["VSMTPPass"]);
                }
            }
        }

        [Fact]
        public void SavedPasswordsAreNotReadableByTheSitesReaders()
        {
            var web = Start(389, 25);
            var reader = new SPRoleAssignment(web.EnsureUser("DOMAIN\\reader"));
            reader.RoleDefinitionBindings.Add(web.RoleDefinitions["Read"]);
            web.RoleAssignments.Add(reader);
            Assert.False(web.Lists["VPassExpirationConfig"].GetUserEffectivePermissions("DOMAIN\\reader").HasFlag(SPBasePermissions.ViewListItems));
            var settings = (Dictionary<string, object>)Part.GetType("Prirador.SharePoint.PasswordExpiration.PassExpirationHelper").GetMethod("LoadSettings", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { HostRuntime.Site.ID });
            Assert.Equal("secret", settings["VDPass"]);
        }

        [Fact]
        /// <summary>The test's host site copies 14\ but not the /_layouts and /_vti_bin links: the pages are reached through 14\.</summary>
        public void HostShowsTheUnlicensedBannerOnTheWebPartAndTheSettingsPage()
        {
            Assert.Contains("Prirador Password Expiration is expired", HostSite.Get("/WebPartPage.aspx?type=Prirador.SharePoint.PasswordExpiration.PassExpWarning%2c+Prirador.SharePoint.PasswordExpiration&edit=1"));
            Assert.Contains("Prirador Password Expiration is expired", HostSite.Get("/14/TEMPLATE/LAYOUTS/15/PriradorPasswordExpiration/PEJobSettings.aspx"));
            Assert.Contains("PasswordExpirationService", HostSite.Get("/14/ISAPI/PriradorPasswordExpiration/PEWebService.asmx"));
        }

        /// <summary>A minimal SMTP sink: accepts one message and returns the whole dialogue.</summary>
        private static string ReceiveOneMail(TcpListener listener)
        {
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream);
                var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                var log = new System.Text.StringBuilder();
                writer.WriteLine("220 sink");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    log.AppendLine(line);
                    var verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                    if (verb == "DATA")
                    {
                        writer.WriteLine("354 go on");
                        while ((line = reader.ReadLine()) != null && line != ".") log.AppendLine(line);
                        writer.WriteLine("250 queued");
                    }
                    else if (verb == "EHLO") writer.WriteLine("250-sink\r\n250 AUTH PLAIN");
                    else if (verb == "AUTH") writer.WriteLine("235 ok");
                    else if (verb == "QUIT") { writer.WriteLine("221 bye"); break; }
                    else writer.WriteLine("250 ok");
                }
                return log.ToString();
            }
        }
    }
}
