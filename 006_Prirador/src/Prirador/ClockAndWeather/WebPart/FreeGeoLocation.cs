/*
 * Resolves an IP address to a city name through an XML lookup service and reports the public
 * address of the current request. Both answers are kept in HttpContext.Current.Items, so repeated
 * calls in one request reuse a stored answer. GetServerIp passes the request's host address to
 * GetLocationByIp, and when that yields "unknown" it asks a second service for the address
 * instead. Both methods need a live HttpContext.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using System.Xml;
using System.Web;

namespace Prirador.ClockAndWeather.WebPart
{
    public class FreeGeoLocation : IGeoLocation
    {
        /// <summary>
        /// The IP is appended to this base with no separator or encoding.
        /// </summary>
        private const string ServiceUrl = "http://freegeoip.net/xml/";
        /// <summary>
        /// Quiet form: every failure comes back as the word "unknown" rather than as error text.
        /// </summary>
        public string GetLocationByIp(string ip)
        {
            return GetLocationByIp(ip, false);
        }

        /// <summary>
        /// Returns the City element's text. When getError is false every failure maps to "unknown";
        /// when it is true, failures map to a descriptive message or the exception text. The cache
        /// key has the same format GeoLocationHostipInfo uses, so within one request either
        /// provider's stored value is returned for that ip.
        /// </summary>
        public string GetLocationByIp(string ip, bool getError)
        {
            if (HttpContext.Current.Items.Contains(string.Format("virtoclockip_{0}", ip)))
                return HttpContext.Current.Items[string.Format("virtoclockip_{0}", ip)].ToString();

            string result = string.Empty;
            XmlDocument xmlDocument = new XmlDocument();
            // A null resolver stops LoadXml from fetching any external DTD or entity that the
            // response refers to.
            xmlDocument.XmlResolver = null;
            try
            {
                DataRequester request = new DataRequester(string.Format("{0}{1}", ServiceUrl, ip));
                result = request.GetData();
                xmlDocument.LoadXml(result);

                // A CountryCode of "RD" maps to the unknown-address result before the City element
                // is consulted.
                if (xmlDocument.DocumentElement.SelectSingleNode("CountryCode") != null && xmlDocument.DocumentElement.SelectSingleNode("CountryCode").InnerText == "RD")
                {
                    result = getError ? "Unknown IP Address" : "unknown";
                }
                else
                {
                    // A missing or empty City is reported as an unrecognised response rather than
                    // as an unknown address.
                    if (xmlDocument.DocumentElement.SelectSingleNode("City") != null && xmlDocument.DocumentElement.SelectSingleNode("City").InnerText != string.Empty)
                    {
                        result = xmlDocument.DocumentElement.SelectSingleNode("City").InnerText;
                    }
                    else
                    {
                        result = getError ? "Unknown Response Xml format" : "unknown";
                    }

                }
            }
            catch (Exception ex)
            {
                // Exceptions from the request, from parsing or from a missing root element return
                // without caching, so a later call in the same request tries the service again.
                return getError ? ex.ToString() : "unknown";
            }
            // Messages produced with getError=true are cached too, so a later quiet call for the
            // same ip gets that message instead of "unknown".
            HttpContext.Current.Items.Add(string.Format("virtoclockip_{0}", ip), result);
            return result;
        }

        /// <summary>
        /// The Contains check returns the stored address, so the Items.Add calls below run only on
        /// the first call in a request.
        /// </summary>
        public string GetServerIp()
        {
            if (HttpContext.Current.Items.Contains("currentSessionIp"))
                return HttpContext.Current.Items["currentSessionIp"].ToString();

            string serverIp = string.Empty;
            // The IPv6 loopback and addresses the lookup cannot resolve take the service path;
            // other addresses are returned as the public address.
            if (HttpContext.Current.Request.UserHostAddress == "::1")
            {
                // Set directly so the loopback skips the geolocation lookup and goes straight to
                // the address service.
                serverIp = "unknown";
            }
            else
            {
                // The lookup also warms the per-request city cache; "unknown" means the address is not public.
                serverIp = GetLocationByIp(HttpContext.Current.Request.UserHostAddress);
            }
			
            if (serverIp == "unknown")
            {
                // The whole response body of this service is taken as the address and cached.
                DataRequester dataRequester = new DataRequester("http://www.geekpedia.com/ip.php");
                HttpContext.Current.Items.Add("currentSessionIp", dataRequester.GetData());
                return dataRequester.GetData();
            }
            else
            {
                // In every other case the client address from the request is what gets cached and
                // returned.
                HttpContext.Current.Items.Add("currentSessionIp", HttpContext.Current.Request.UserHostAddress);
                return HttpContext.Current.Request.UserHostAddress;
            }
        }

    }
}
