/*
 * Alternative IGeoLocation provider that cuts the city out of a plain-text lookup response. It
 * gets the public address from an external service every time, with no local shortcut. It uses the
 * same per-request HttpContext.Items keys as FreeGeoLocation. There is no exception handling here,
 * so anything DataRequester throws reaches the caller, and the getError overload ignores its flag.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Web;

namespace Prirador.ClockAndWeather.WebPart
{
    public class GeoLocationHostipInfo : IGeoLocation
    {
    	#region IGeoLocation Members
        private const string ServiceUrl = "http://api.hostip.info/";
        public string GetLocationByIp(string ip)
        {
            if (HttpContext.Current.Items.Contains(string.Format("virtoclockip_{0}", ip)))
                return HttpContext.Current.Items[string.Format("virtoclockip_{0}", ip)].ToString();

            DataRequester request = new DataRequester(string.Format("{0}get_html.php?ip={1}",ServiceUrl, ip));
            string result = request.GetData();
            if (result.IndexOf("City:") > -1 && result.IndexOf("IP:") > -1)
            {
                // Takes the text from just after "City:" up to one character before "IP:". For
                // "City: Paris\nIP: x", the start is 0+5, the length is 12-6=6, and the result is
                // " Paris", which Trim at the return turns into "Paris".
                result = result.Substring(result.IndexOf("City:") + 5, result.IndexOf("IP:") - (result.IndexOf("City:") + 6));
            }
            else
            {
                // A response without both labels caches an empty string, so the service is not
                // asked again for this ip during the request.
                HttpContext.Current.Items.Add(string.Format("virtoclockip_{0}", ip), string.Empty);
                return string.Empty;
            }
            HttpContext.Current.Items.Add(string.Format("virtoclockip_{0}", ip), result);
            return result.Trim();
        }

        public string GetServerIp()
        {
            if (HttpContext.Current.Items.Contains("currentSessionIp"))
                return HttpContext.Current.Items["currentSessionIp"].ToString();
            DataRequester dataRequester = new DataRequester("http://www.geekpedia.com/ip.php");
            HttpContext.Current.Items.Add("currentSessionIp", dataRequester.GetData());
            return dataRequester.GetData();
            
        }
        #endregion

        #region IGeoLocation Members


        /// <summary>
        /// getError exists only to satisfy the interface; every failure is reported the same way.
        /// </summary>
        public string GetLocationByIp(string ip, bool getError)
        {
            return GetLocationByIp(ip);
        }

        #endregion
    }

}
