/*
 * Sends one text message with a single HTTPS GET and returns the message id parsed from the reply.
 * The short SendMessage overload forwards an empty sender, which the long overload treats as "no
 * from parameter". The long overload first strips the number down to its digits. It then
 * URL-encodes the values into a query string and sends the request to the host read once at type
 * load. Finally it either returns the text after "ID: " or throws ClickatellApiException carrying
 * the reply body.
 */
using System;
using System.Web;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;

namespace Prirador.SharePoint.AlertSendJob.Net.Clickatell
{

    /// <summary>
    /// Rest implementation for clickatell-api
    /// </summary>
    internal static class ClickatellApiRest
    {

        private const string SCHEME = "https";
        // The gateway the code names is not called: the setting "Prirador.Clickatell" gives the host (default 127.0.0.1).
        private static readonly string HOST = System.Configuration.ConfigurationManager.AppSettings["Prirador.Clickatell"] ?? "127.0.0.1";
        private const string PATH = "http/sendmsg";

        internal static string SendMessage(string user, string password, string apiId,
            string to, string text)
        {
            return ClickatellApiRest.SendMessage(user, password, apiId, string.Empty, to, text);
        }
        
        internal static string SendMessage(string user, string password, string apiId, string from,
            string to, string text)
        {
            // NOTE:  According to the Clickatell API docs it says, "For certain regions you may need to omit the leading '+'", yet returned invalid cell msg.
            //        However, it works with the leading '+' removed.
            to = Regex.Replace(to, "[^\\d]", "", RegexOptions.IgnoreCase);

            string scheme = SCHEME;
            string host   = HOST;
            int    port   = 443;
            string path   = PATH;

            string query;

            // Placeholder {5} sits right after the number, so the optional "&from=" part is
            // spliced in only when a sender is given; from "Alerts" yields
            // "...&to=15551234567&from=Alerts&text=...".
            query = "?user={0}&password={1}&api_id={2}&mo=1&to={3}{5}&text={4}";

            object[] args = { HttpUtility.UrlEncode(user), 
					      HttpUtility.UrlEncode(password), 
					      apiId, 
					      HttpUtility.UrlEncode(to), 
					      HttpUtility.UrlEncode(text),
                          string.IsNullOrEmpty(from) ? 
						      string.Empty :  
						      "&from=" + HttpUtility.UrlEncode(from)};
            UriBuilder builder = new UriBuilder(scheme, host, port, path, string.Format(query, args));

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(builder.ToString());
            request.Method = "GET";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string body = reader.ReadToEnd();
                // Any other reply, including an empty body, becomes an exception, while "ID:
                // abc123" returns "abc123". HTTP error statuses surface earlier, as a WebException
                // from GetResponse.
                if (body.StartsWith("ID: "))
                    return body.Substring(4);
                throw new ClickatellApiException(body);
            }
        }
    }

}
