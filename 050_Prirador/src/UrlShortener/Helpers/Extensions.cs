/*
 * Reports whether the web service has a web application whose Default-zone response URI equals the
 * given URL. Other zones are not checked, so a URL that is valid only in another zone returns
 * false.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.UrlShortener.Helpers
{
    internal static class Extensions
    {
        internal static bool WebAppExists(this SPWebService service, string url)
        {
            foreach (SPWebApplication webAppItem in service.WebApplications)
            {
                if (webAppItem.GetResponseUri(SPUrlZone.Default).Equals(url))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
