using System.Net;
using Prirador.Tests.Common;
using Xunit;

namespace Prirador.UrlShortener.Tests
{
    /// <summary>Served by the host (its farm's site at the host's address): a short name stored on Central Administration's list page, then asked for on the site.</summary>
    public class HostSiteTests
    {
        [Fact]
        public void ShortNameStoredOnTheListPageRedirectsToItsLongUrl()
        {
            // The module makes its list on Central Administration when a short name is first asked for; none is stored yet.
            Assert.Throws<WebException>(() => HostSite.Get("/gohome"));
            var list = HostSite.AdminUrl + "/ListPage.aspx?list=Prirador_Url_Shortener";
            // The long URL is kept as XML (a value the list page takes, as SharePoint's forms do).
            var longUrl = "<?xml version=\"1.0\" encoding=\"utf-16\"?><LongUrl xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">"
                          + "<RelativeUrl>/ListPage.aspx</RelativeUrl><WebApplicationUrl>" + HostSite.Url + "/</WebApplicationUrl></LongUrl>";
            Assert.Contains(">gohome<", HostSite.Post(list, HostSite.Get(list), null, "F_UrlShort", "gohome", "F_UrlId", "1", "F_UrlLong", longUrl, "Save", "Save"));
            // Each time (a module's ended response once went on to a 404 now and then).
            for (var i = 0; i < 3; i++)
                Assert.Contains("window.location.href = '" + HostSite.Url + "/ListPage.aspx'", HostSite.Get("/gohome"));
        }
    }
}
