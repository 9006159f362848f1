using System;
using System.Net;
using System.Text.RegularExpressions;
using Prirador.Tests.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.Alert.Tests
{
    /// <summary>
    /// The alert web part, its tool parts and the AD settings page, on the host's web server (HostSite). Unlicensed,
    /// the part shows its banner above the subscriptions; its texts come from its language file (1033.English.xml).
    /// </summary>
    public class AlertWebPartTests
    {
        private const string WebPartPage = "/WebPartPage.aspx?type=Prirador.SharePoint.Alert.PriradorAlert%2c+Prirador.SharePoint.AlertWebPart";
        private const string Edit = WebPartPage + "&edit=1";

        [Fact]
        public void CreateAddsOneSubscription()
        {
            var page = HostSite.Get(WebPartPage);
            Assert.Contains("License not found. Please activate your license.", page);
            Assert.DoesNotContain("Feature_Not_Activated", page);
            page = HostSite.Post(WebPartPage, page, "$lbCreate");
            page = HostSite.Post(WebPartPage, page, "$MessageLink", "$txtTitle", "Task alert", "$rbList", "0");
            page = HostSite.Post(WebPartPage, page, "$lbSave", "$txtSubject", "Task changed: {Title}", "$ftbEditor", "A task changed.");
            Assert.DoesNotContain("$txtTitle", page);
            Assert.Single(Regex.Matches(page, "<td>Task alert "));
        }

        [Fact]
        public void SettingsToolPartSavesAnSmtpChannel()
        {
            var page = HostSite.Post(Edit, HostSite.Get(Edit), "$lbCreateNewDS");
            page = HostSite.Post(Edit, page, null, "$txtSettingsName", "Sink", "$txtSmtpServer", "127.0.0.1", "$txtSmtpPort", "2525", "$txtFromEmail", "alerts@example.test", "$btnSave", "Save");
            HostSite.Post(Edit, page, null, "Apply", "Apply");
            Assert.Contains("Sink</td>", HostSite.Get(Edit));
        }

        /// <summary>A channel's password, saved: the tool part and its editor hold it on neither page nor view state, and saving another change keeps it.</summary>
        [Fact]
        public void SettingsToolPartKeepsTheStoredPasswordOffThePage()
        {
            var page = HostSite.Post(Edit, HostSite.Get(Edit), "$lbCreateNewDS");
            page = HostSite.Post(Edit, page, null, "$txtSettingsName", "Login sink", "$txtSmtpServer", "127.0.0.1", "$txtSmtpPort", "2525", "$txtFromEmail", "alerts@example.test",
                "$cbUseCred", "on", "$txtCredUser", "alerts", "$txtCredPass", "Gateway-Pw-1", "$btnSave", "Save");
            HostSite.Post(Edit, page, null, "Apply", "Apply");
            page = HostSite.Get(Edit);
            page = HostSite.Post(Edit, page, Regex.Match(page, "Login sink</td><td>.*?__doPostBack\\(&#39;([^&]*lbEdit)&#39;", RegexOptions.Singleline).Groups[1].Value);
            Assert.Contains("value=\"alerts\"", page);
            var viewState = Convert.FromBase64String(WebUtility.HtmlDecode(Regex.Match(page, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value));
            Assert.DoesNotContain("Gateway-Pw-1", page + System.Text.Encoding.UTF8.GetString(viewState));
            page = HostSite.Post(Edit, page, null, "$txtSmtpPort", "2526", "$btnSave", "Save");
            HostSite.Post(Edit, page, null, "Apply", "Apply");
            var client = new WebClient();
            client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
            Assert.Contains("\"ServerPort\":2526,\"UseSecurity\":false,\"FromContact\":\"alerts@example.test\",\"AddressRange\":\"\",\"UseCredentials\":true,\"UserLogin\":\"alerts\",\"UserPassword\":\"Gateway-Pw-1\"",
                client.DownloadString(HostSite.Url + "/_vti_bin/Prirador.Alert/SpfxDataService.asmx/GetAlertProperties"));
        }

        [Fact]
        public void SettingsToolPartSendsATestLetterWithoutALogin()
        {
            var mail = ServiceTests.Sink(out var port);
            var page = HostSite.Post(Edit, HostSite.Get(Edit), "$lbCreateNewDS");
            page = HostSite.Post(Edit, page, null, "$txtSmtpServer", "127.0.0.1", "$txtSmtpPort", port.ToString(), "$txtFromEmail", "alerts@example.test",
                "$txtTestTo", "boss@example.test", "$btnTestLetter", "Test");
            Assert.Contains("A test message was sent to boss@example.test", page);
            Assert.True(mail.Wait(TimeSpan.FromSeconds(20)));
            Assert.Contains("RCPT TO:<boss@example.test>", mail.Result);
        }

        /// <summary>A channel without a login, a subscription to changed tasks over it, a task changed, then 017's send job run now.</summary>
        [Fact]
        public void SendJobRunNowMailsAChangedTaskWithoutALogin()
        {
            var mail = ServiceTests.Sink(out var port);
            var page = HostSite.Post(Edit, HostSite.Get(Edit), "$lbCreateNewDS");
            page = HostSite.Post(Edit, page, null, "$txtSettingsName", "Job sink", "$txtSmtpServer", "127.0.0.1", "$txtSmtpPort", port.ToString(),
                "$txtFromEmail", "alerts@example.test", "$btnSave", "Save");
            HostSite.Post(Edit, page, null, "Apply", "Apply");
            page = HostSite.Post(WebPartPage, HostSite.Get(WebPartPage), "$lbCreate");
            page = HostSite.Post(WebPartPage, page, "$RecepientsLink", "$txtTitle", "Changed tasks", "$ddTriggerType", "2",
                "$ddCommunications", HostSite.Option(page, "$ddCommunications", "Job sink"));
            page = HostSite.Post(WebPartPage, page, "$ddRecipType", "$ddRecipType", "2");
            page = HostSite.Post(WebPartPage, page, "$MessageLink", "$txtFixedList", "boss@example.test");
            HostSite.Post(WebPartPage, page, "$lbSave", "$txtSubject", "Task changed: {Title}", "$ftbEditor", "A task changed.");
            const string TaskForm = "/ListPage.aspx?list=Tasks&ID=1";
            HostSite.Post(TaskForm, HostSite.Get(TaskForm), null, "ItemId", "1", "F_Title", "Write the whole plan", "Save", "Save");

            var jobs = HostSite.Get("/JobsPage.aspx");
            page = HostSite.Post("/JobsPage.aspx", jobs, null, Regex.Match(jobs, "SendEmailJob\\)[^<]*<input type=\"submit\" name=\"(\\w+)\"").Groups[1].Value, "Run now");

            Assert.Contains("Prirador_Alerts_Customizer_Job ran.", page);
            Assert.True(mail.Wait(TimeSpan.FromSeconds(20)));
            Assert.Contains("RCPT TO:<boss@example.test>", mail.Result);
            Assert.Contains("Subject: Task changed: Write the whole plan", mail.Result);
        }

        /// <summary>017's XMPP library: a file-transfer offer of 3 GB.</summary>
        [Fact]
        public void XmppFileOfferReadsASizeAbove2GB()
        {
            var doc = new Prirador.SharePoint.AlertSendJob.Net.Xmpp.XmppDocument();
            doc.LoadXml("<file xmlns='http://jabber.org/protocol/si/profile/file-transfer' name='disk.iso' size='3000000000'/>");
            Assert.Equal(3000000000L, ((Prirador.SharePoint.AlertSendJob.Net.Xmpp.SiFileTransfer.File)doc.DocumentElement).Size);
        }

        [Fact]
        public void AboutToolPartShowsTheLicenceState()
        {
            Assert.Contains("<div style='color:red;padding:7px;'>License not found.</div>", HostSite.Get(Edit));
        }

        /// <summary>The settings tool part's labels: read from the layouts folder's 1033.English.xml under the language the web part set on the request.</summary>
        [Fact]
        public void ToolPartShowsTheTextsOfTheLanguageFile()
        {
            var edit = HostSite.Get(Edit);
            Assert.Contains("_lgdDSList\">Communication channels</legend>", edit);
            Assert.DoesNotContain("CommunicationsList", edit);
        }

        [Fact]
        public void AlertSettingsPageKeepsTheAdAccount()
        {
            const string Page = "/_layouts/Prirador.Alert/AlertSettings.aspx";
            // OK saves and returns to SharePoint's site settings page.
            var saved = HostSite.Post(Page, HostSite.Get(Page), null, "uxADDomain", "HOST", "uxADUser", "alerts", "uxADPassword", "secret", "btnSubmit", "OK");
            Assert.Contains("<h1>Site settings</h1>", HostSite.Get(Regex.Match(saved, "Object moved to <a href=\"([^\"]+)\"").Groups[1].Value));
            var page = HostSite.Get(Page);
            Assert.Contains("value=\"HOST\"", page);
            Assert.Contains("value=\"alerts\"", page);
        }
    }
}
