/*
 * Looks up a city name for an IP address through an HTTP query that returns XML, and decides which
 * address to report as the server's. Both results are kept in HttpContext.Current.Items, so
 * repeated calls within one request reuse them instead of querying again. GetServerIp builds on
 * GetLocationByIp and turns to a second HTTP source when the client address gives no city.
 */
using System;
using System.Web;
using Prirador.ClockAndWeather.WebPart;
using System.Xml;

namespace Prirador.ClockAndWeather.WebPart
{
    public class GeoLocationBlogama : IGeoLocation
    {
        #region Properties

        private const string WebServiceHost = "http://api.ipinfodb.com/v2/";
        private const string WebServiceKey = "YOUR_IPINFODB_API_KEY";

        #endregion

        #region IGeoLocation Members

        public string GetLocationByIp(string ip)
        {
            return GetLocationByIp(ip, false);
        }

        public string GetLocationByIp(string ip, bool getError)
        {           
            if (HttpContext.Current.Items.Contains(String.Format("virtoclockip_{0}", ip)))
            {
                return HttpContext.Current.Items[String.Format("virtoclockip_{0}", ip)].ToString();
            }
            var dr =
                new DataRequester(String.Format("{0}ip_query.php?key={2}&ip={1}&timezone=false", WebServiceHost, ip,
                                                WebServiceKey));
            var usedIP = dr.GetData();
            var xmlResult = new XmlDocument();
            // With no resolver set, LoadXml fetches no external DTDs or entities referenced by the
            // reply.
            xmlResult.XmlResolver = null;
            try
            {
                xmlResult.LoadXml(usedIP);
                // A missing or empty City element yields "unknown", and that value is cached the
                // same way a real city is.
                if (xmlResult.DocumentElement.SelectSingleNode("City") != null &&
                    xmlResult.DocumentElement.SelectSingleNode("City").InnerText != String.Empty)
                {
                    usedIP = xmlResult.DocumentElement.SelectSingleNode("City").InnerText;
                }
                else
                {
                    usedIP = "unknown";
                }
            }
            catch (Exception)
            {
                return "unknown";
            }
            HttpContext.Current.Items.Add(String.Format("virtoclockip_{0}", ip), usedIP);
            return usedIP;
        }

        public string GetServerIp()
        {
            if (HttpContext.Current.Items.Contains("currentSessionIp"))
            {
                return HttpContext.Current.Items["currentSessionIp"].ToString();
            }
            var location = GetLocationByIp(HttpContext.Current.Request.UserHostAddress);
            // When the lookup gives "unknown", the text returned by a second web request is cached
            // and returned instead of the client address.
            if (location == "unknown")
            {
                var dr = new DataRequester("http://www.geekpedia.com/ip.php");
                var serverIp = dr.GetData();
                HttpContext.Current.Items.Add("currentSessionIp", serverIp);
                return serverIp;
            }
            HttpContext.Current.Items.Add("currentSessionIp", HttpContext.Current.Request.UserHostAddress);
            return HttpContext.Current.Request.UserHostAddress;
        }

        #endregion

    }
}
