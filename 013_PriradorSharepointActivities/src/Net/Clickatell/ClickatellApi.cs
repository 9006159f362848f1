/*
 * Sends an SMS through an HTTP gateway's sendmsg endpoint and returns the message ID that the
 * gateway reports. The client builds a GET URL holding the credentials, the API id, a phone number
 * reduced to digits, an optional sender and the text. It then reads the whole reply body. A body
 * that starts with "ID: " yields the rest as the result; any other body is raised as
 * ClickatellApiException, with the body as its message.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Web;

namespace Prirador.Sharepoint.Activities.Net.Clickatell
{
    /// <summary>
    /// Its message is the raw reply body returned by the gateway.
    /// </summary>
    [Serializable]
    public class ClickatellApiException : Exception
    {
        public ClickatellApiException()
        {
            // nothing to do
        }

        public ClickatellApiException(string message)
            : base(message)
        {
            // nothing to do
        }

        public ClickatellApiException(string message, Exception innerException)
            : base(message, innerException)
        {
            // nothing to do
        }

        protected ClickatellApiException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // nothing to do
        }
    }

    internal static class ClickatellClient
    {
        private const string c_api = "http/sendmsg";

        private const string Http = "http";
        private const string ApiClickatell = "api.clickatell.com";

        internal static string SendMessage(string username, string password, string apiId, string phoneNum, string message)
        {
            // An empty sender leaves the from parameter out of the URL entirely.
            return SendMessageFrom(username, password, apiId, String.Empty, phoneNum, message);
        }

        internal static string SendMessageFrom(string username, string password, string apiId, string from, string phoneNum, string message)
        {
            // All non-digit characters are removed, for example "+1 (555) 010-0000" becomes
            // "15550100000".
            phoneNum = Regex.Replace(phoneNum, @"[^\d]", "", RegexOptions.IgnoreCase); // keep digits only

            // Placeholder {5} follows the to value, so the optional from parameter comes before
            // text. The username, password, phone number, message and sender are URL-encoded, and
            // apiId is inserted as given.
            var uri = new UriBuilder(Http, ApiClickatell, 80, c_api, String.Format("?user={0}&password={1}&api_id={2}&to={3}{5}&text={4}", HttpUtility.UrlEncode(username), HttpUtility.UrlEncode(password), apiId, HttpUtility.UrlEncode(phoneNum), HttpUtility.UrlEncode(message), String.IsNullOrEmpty(from) ? string.Empty : "&from=" + HttpUtility.UrlEncode(from)));

            HttpWebRequest c_request = (HttpWebRequest)WebRequest.Create(uri.ToString());
            c_request.Method = "GET";
            HttpWebResponse c_response = (HttpWebResponse)c_request.GetResponse();

            string result;
            using (var responseReader = new StreamReader(c_response.GetResponseStream()))
            {
                var messageId = responseReader.ReadToEnd();
                // A reply of "ID: abc123" returns "abc123"; an error reply becomes the exception
                // message.
                if (messageId.StartsWith("ID: "))
                    result = messageId.Substring(4);
                else
                    throw new ClickatellApiException(messageId);
            }

            return result;
        }
    }
}
