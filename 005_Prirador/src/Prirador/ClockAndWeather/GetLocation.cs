/*
 * Resolves an IP address to a city name and finds the caller's public address. Three IGeoLocation
 * classes query different look-up services, and a wrapper forwards to one of them. Every result is
 * cached in HttpContext.Current.Items under "virtoclockip_" plus the address, or under
 * "currentSessionIp". That cache lasts for one request, and the code needs a current HTTP context.
 * GetServerIp looks up the caller's address, and when that yields "unknown" it asks a service for
 * the public address instead.
 */
using System.Web;

namespace Prirador.ClockAndWeather
{
    /// <summary>
    /// Fixes the implementation to FreeGeoLocation in the constructor, so callers depend only on
    /// IGeoLocation.
    /// </summary>
    public class GetLocationWrapper : IGeoLocation
    {
        private readonly IGeoLocation _getLocation;

        public GetLocationWrapper()
        {
            _getLocation = new FreeGeoLocation();
        }
        public string GetLocationByIp(string ip)
        {
            return _getLocation.GetLocationByIp(ip);
        }

        public string GetServerIp()
        {
            return _getLocation.GetServerIp();
        }

        public string GetLocationByIp(string ip, bool getError)
        {
            return _getLocation.GetLocationByIp(ip, getError);
        }

    }

    public class GeoLocationHostipInfo : IGeoLocation
    {
        private const string GetLocationUrl = "http://api.hostip.info/";
        public string GetLocationByIp(string ip)
        {

            // Items.Add throws on a duplicate key, so each lookup checks the cache before adding
            // to it.
            if (HttpContext.Current.Items.Contains(string.Format("virtoclockip_{0}", ip)))
            {
                return HttpContext.Current.Items[string.Format("virtoclockip_{0}", ip)].ToString();
            }
            var dr = new DataRequester(string.Format("{0}get_html.php?ip={1}", GetLocationUrl, ip));
            string response = dr.GetData();
            // The response is plain text, and the city is the text between the "City:" and "IP:"
            // markers.
            if (response.IndexOf("City:", System.StringComparison.Ordinal) > -1 && response.IndexOf("IP:", System.StringComparison.Ordinal) > -1)
            {
                response = response.Substring(response.IndexOf("City:", System.StringComparison.Ordinal) + 5, response.IndexOf("IP:", System.StringComparison.Ordinal) - (response.IndexOf("City:", System.StringComparison.Ordinal) + 6));
            }
            else
            {
                // A response without both markers is cached as empty, so the address is not looked
                // up again in this request.
                HttpContext.Current.Items.Add(string.Format("virtoclockip_{0}", ip), string.Empty);
                return string.Empty;
            }
            HttpContext.Current.Items.Add(string.Format("virtoclockip_{0}", ip), response);
            return response.Trim();
        }

        public string GetServerIp()
        {
            if (HttpContext.Current.Items.Contains("currentSessionIp") == true)
            {
                return HttpContext.Current.Items["currentSessionIp"].ToString();
            }
            var request = new DataRequester("http://www.geekpedia.com/ip.php");
            HttpContext.Current.Items.Add("currentSessionIp", request.GetData());
            return request.GetData();
        }

        /// <summary>
        /// getError is not passed on, so this class never returns error text.
        /// </summary>
        public string GetLocationByIp(string ip, bool getError)
        {
            return GetLocationByIp(ip);
        }
    }

    public class FreeGeoLocation : IGeoLocation
    {
        // The look-up services the code names are not called: the setting gives the stand-in's address (stubs/WeatherServer).
        private static readonly string GetLocationUrl = (System.Configuration.ConfigurationManager.AppSettings["Prirador.ClockAndWeather.Services"] ?? "http://127.0.0.1:8092") + "/xml/";
        public string GetLocationByIp(string ip)
        {
            return GetLocationByIp(ip, false);
        }

        /// <summary>
        /// Returns the cached result if there is one. Otherwise it requests the base URL plus the
        /// address, parses the XML and picks a result. Error returns are not cached.
        /// </summary>
        public string GetLocationByIp(string ip, bool getError)
        {
            if (HttpContext.Current.Items.Contains(string.Format("virtoclockip_{0}", ip)))
            {
                return HttpContext.Current.Items[string.Format("virtoclockip_{0}", ip)].ToString();
            }
            string result;
            var xmlDocument = new System.Xml.XmlDocument();

            try
            {
                var dataRequester = new DataRequester(string.Format("{0}{1}", GetLocationUrl, ip));
                result = dataRequester.GetData();
                xmlDocument.LoadXml(result);

                // A CountryCode of "RD" is treated as an address that cannot be placed. With
                // getError set, the result says so instead of "unknown".
                if (xmlDocument.DocumentElement.SelectSingleNode("CountryCode") != null && xmlDocument.DocumentElement.SelectSingleNode("CountryCode").InnerText == "RD")
                {
                    result = getError ? "Unknown IP Address" : "unknown";
                }
                else if (xmlDocument.DocumentElement.SelectSingleNode("City") != null && xmlDocument.DocumentElement.SelectSingleNode("City").InnerText != string.Empty)
                {
                    result = xmlDocument.DocumentElement.SelectSingleNode("City").InnerText;
                }
                else
                {
                    // Any other response shape, such as a missing or empty City, ends here.
                    result = getError ? "Unknown Response Xml format" : "unknown";
                }
            }
            catch (System.Net.WebException webexc)
            {
                // On a network failure the lookup is retried once with an empty address. If the
                // retry fails too, the recursion stops because the address is then empty.
                if(!string.IsNullOrEmpty(ip))
                {
                    return GetLocationByIp(string.Empty, getError);
                }

                return getError ? webexc.ToString() : "unknown";
            }
            catch (System.Exception exc)
            {
                // Other exceptions, such as a body that is not XML, return without caching, so a
                // later call in the same request asks again.
                return getError ? exc.ToString() : "unknown";
            }

            // Only a City result and the two "unknown" branches above reach the cache.
            HttpContext.Current.Items.Add(string.Format("virtoclockip_{0}", ip), result);

            return result;
        }

        /// <summary>
        /// Returns the caller's address and caches it for the request. "::1" (IPv6 loopback) or an
        /// address the look-up cannot place triggers a lookup through the external service instead.
        /// </summary>
        public string GetServerIp()
        {
            if (HttpContext.Current.Items.Contains("currentSessionIp"))
            {
                return HttpContext.Current.Items["currentSessionIp"].ToString();
            }
            var ip = string.Empty;

            // IPv6 loopback is set straight to "unknown" without a lookup, which sends it down the
            // public-address path.
            if (HttpContext.Current.Request.UserHostAddress == "::1")
            {
                ip = "unknown";
            }
            else
            {
                // The call also primes the per-IP location cache; "unknown" means the address is
                // not public, so the branch below looks the public address up.
                ip = GetLocationByIp(HttpContext.Current.Request.UserHostAddress);
            }
            
            if (ip == "unknown")
            {
                // Uses the same base address as the location lookup, with "/ip.php" appended. The
                // returned body is used as the address.
                var dr = new DataRequester((System.Configuration.ConfigurationManager.AppSettings["Prirador.ClockAndWeather.Services"] ?? "http://127.0.0.1:8092") + "/ip.php");
                HttpContext.Current.Items.Add("currentSessionIp", dr.GetData());
                return dr.GetData();
            }

            // An address that could be placed is cached and returned as the caller's own.
            HttpContext.Current.Items.Add("currentSessionIp", HttpContext.Current.Request.UserHostAddress);

            return HttpContext.Current.Request.UserHostAddress;
        }
    }

    public class GeoLocationBlogama : IGeoLocation
    {
        private const string GetLocationUrl = "http://api.ipinfodb.com/v2/";
        private const string ApiKey = "YOUR_IPINFODB_API_KEY";
        public string GetLocationByIp(string ip)
        {
            if (HttpContext.Current.Items.Contains(string.Format("virtoclockip_{0}", ip)))
            {
                return HttpContext.Current.Items[string.Format("virtoclockip_{0}", ip)].ToString();
            }
            var dr = new DataRequester(string.Format("{0}ip_query.php?key={2}&ip={1}&timezone=false", GetLocationUrl, ip, ApiKey));
            var response = dr.GetData();
            var xmlDocument = new System.Xml.XmlDocument();
            try
            {
                xmlDocument.LoadXml(response);
                if (xmlDocument.DocumentElement.SelectSingleNode("City") != null && xmlDocument.DocumentElement.SelectSingleNode("City").InnerText != string.Empty)
                {
                    response = xmlDocument.DocumentElement.SelectSingleNode("City").InnerText;
                }
                else response = "unknown";
            }
            catch
            {
                // A body that is not XML returns "unknown" without caching, whereas a missing City
                // is cached as "unknown".
                return "unknown";
            }
            HttpContext.Current.Items.Add(string.Format("virtoclockip_{0}", ip), response);
            return response;
        }

        public string GetServerIp()
        {
            if (HttpContext.Current.Items.Contains("currentSessionIp") == true)
            {
                return HttpContext.Current.Items["currentSessionIp"].ToString();
            }
            // Only the result "unknown" triggers the public-address request. Any city name keeps
            // the caller's own address.
            var location = GetLocationByIp(HttpContext.Current.Request.UserHostAddress);
            if (location == "unknown")
            {
                var dr = new DataRequester("http://www.geekpedia.com/ip.php");
                HttpContext.Current.Items.Add("currentSessionIp", dr.GetData());
                return dr.GetData();
            }
            HttpContext.Current.Items.Add("currentSessionIp", HttpContext.Current.Request.UserHostAddress);
            return HttpContext.Current.Request.UserHostAddress;
        }

        /// <summary>
        /// getError is ignored here, as in GeoLocationHostipInfo.
        /// </summary>
        public string GetLocationByIp(string ip, bool getError)
        {
            return GetLocationByIp(ip);
        }
    }
}
