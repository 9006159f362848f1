using System;
using System.Text.RegularExpressions;
using Prirador.Tests.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.Alert.Tests
{
    /// <summary>
    /// The alert web part, its tool parts and the AD settings page, on the host's web server (HostSite). Unlicensed,
    /// the part shows its banner above the subscriptions; the resource file is empty, so texts show their ids.
    /// </summary>
    public class AlertWebPartTests
    {
        private const string WebPartPage = "/WebPartPage.aspx?type=Prirador.SharePoint.Alert.PriradorAlert%2c+Prirador.SharePoint.AlertWebPart";
        private const string Edit = WebPartPage + "&edit=1";

        [Fact]
        public void CreateAddsOneSubscription()
        {
            var page = HostSite.Get(WebPartPage);
            Assert.Contains("LicenseNotFound", page);
            page = HostSite.Post(WebPartPage, page, "$lbCreate");
            page = HostSite.Post(WebPartPage, page, "$MessageLink", "$txtTitle", "Task alert", "$rbList", "0");
            page = HostSite.Post(WebPartPage, page, "$lbSave", "$txtSubject", "Task changed", "$ftbEditor", "A task changed.");
            Assert.DoesNotContain("$txtTitle", page);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(page, "<td>Task alert "));
        }

        [Fact]
        public void SettingsToolPartSavesAnSmtpChannel()
        {
            var page = HostSite.Post(Edit, HostSite.Get(Edit), "$lbCreateNewDS");
            page = HostSite.Post(Edit, page, null, "$txtSettingsName", "Sink", "$txtSmtpServer", "127.0.0.1", "$txtSmtpPort", "2525", "$txtFromEmail", "alerts@example.test", "$btnSave", "Save");
            HostSite.Post(Edit, page, null, "Apply", "Apply");
            Assert.Contains("Sink</td>", HostSite.Get(Edit));
        }

        [Fact]
        public void AboutToolPartShowsTheLicenceState()
        {
            Assert.Contains("<div style='color:red;padding:7px;'>AboutLicenseNotFound</div>", HostSite.Get(Edit));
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
