using System;
using System.Text.RegularExpressions;
using System.Web;
using Prirador.Tests.Common;
using Xunit;

namespace Prirador.SharePoint.BulkCheckIn.Tests
{
    /// <summary>
    /// The host's web server on the host's seed, with a page listing the lists' ids (ListIds.aspx; the host runs in an
    /// application domain of its own). The pages and controls are compiled from their markup there; unlicensed, the product shows its expired notice.
    /// </summary>
    public class HostSiteTests
    {
        [Fact]
        public void ThePagesShowTheExpiredNoticeAndTheControlsRender()
        {
            var documents = Regex.Match(HostSite.Get("/ListIds.aspx"), "Documents=([^;]+)").Groups[1].Value;
            var source = HttpUtility.UrlEncode("http://127.0.0.1:8080/Documents/Forms/AllItems.aspx");
            foreach (var page in new[] { "BulkCheckIn", "BulkApprove" })
            {
                var html = HostSite.Get("/_layouts/Prirador.SharePoint.BulkCheckIn/" + page + ".aspx?List=" + documents + "&Source=" + source);
                Assert.Contains("Your License of Prirador Bulk Check In is expired.", html);
                Assert.Contains("href=\"http://127.0.0.1:8080/Documents\">Documents</a>", html);
            }
            Assert.Contains("expired", HostSite.Get("/_layouts/Prirador.SharePoint.BulkCheckIn/BulkCheckInConfigPage.aspx?listId=" + documents));
            Assert.Contains("expired", HostSite.Get("/WebPartPage.aspx?type=" + HttpUtility.UrlEncode(typeof(UI.WebControls.WebParts.BulkCheckInWebPart).AssemblyQualifiedName)));
            foreach (var control in new[] { "PriradorTree", "PriradorApproveControl", "FieldsPicker", "FastSearchControl" })
                Assert.Contains("<title>Control</title>", HostSite.Get("/ControlPage.aspx?path=" + HttpUtility.UrlEncode("/_controltemplates/Prirador.SharePoint.BulkCheckIn/" + control + ".ascx")));
        }
    }
}
