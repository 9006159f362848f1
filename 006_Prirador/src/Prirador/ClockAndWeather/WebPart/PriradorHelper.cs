/*
 * Probes the weather service's root address with one HTTP request and reports whether it answered
 * with status 200.
 */
using System.Net;
using System.IO;
using System.Net.NetworkInformation;

namespace Prirador.ClockAndWeather.WebPart
{
    public class PriradorHelper
    {
        #region Public method

        public static bool GetInternetConnection()
        {
            bool internetAvailable = false;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://weather.msn.com/");
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                // Statuses that GetResponse treats as errors throw WebException and reach the
                // catch, so the else branch sees only other non-error statuses. Exceptions of any
                // other type are not caught here.
                if (HttpStatusCode.OK == response.StatusCode)
                {
                    response.Close();
                    internetAvailable = true;
                }
                else
                {
                    internetAvailable = false;
                }
            }
            catch (WebException)
            {
                internetAvailable = false;
            }
            return internetAvailable;
        }

        #endregion
    }
}
