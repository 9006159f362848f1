/*
 * Sends form-encoded POST requests to a licensing activation web service and checks by ping
 * whether that service's host answers. PostFormData joins the parameters into a UTF-8 body, posts
 * it to the service URL plus the method name and returns the response text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Net.NetworkInformation;
using Prirador.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Rhino.Licensing
{
    /// <summary>
    /// Get data from the activation service
    /// </summary>
    class ActivationClient
    {
        /// <summary>
        /// Make service request
        /// </summary>
        internal static string PostFormData(string serviceUrl, string serviceMethodName, Dictionary<string, string> parameters)
        {
            try
            {
                var sendBytes = BuildPostBody(parameters);
                var requestUrl = serviceUrl + "/" + serviceMethodName;

                HttpWebRequest request = WebRequest.Create(requestUrl) as HttpWebRequest;
                request.Method = "POST";
                request.KeepAlive = false;
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength is the byte count of the UTF-8 body, which can exceed the
                // character count for non-ASCII values. The request times out after 30 seconds.
                request.ContentLength = sendBytes.Length;
                request.Timeout = 30 * 1000;

                HttpWebResponse response = null;
                string responseString = string.Empty;

                Stream requestStream = request.GetRequestStream();
                requestStream.Write(sendBytes, 0, sendBytes.Length);

                response = request.GetResponse() as HttpWebResponse;
                using (StreamReader stream2 = new StreamReader(response.GetResponseStream()))
                {
                    responseString = stream2.ReadToEnd();
                }
                return responseString;
            }
            catch (Exception exception)
            {
                // Any failure, including timeouts and HTTP error statuses, is rethrown as a plain
                // Exception that carries only the message. Callers therefore lose the original
                // exception type and stack trace.
                throw new Exception(exception.Message);
            }
        }

        /// <summary>
        /// Construct post body string
        /// </summary>
        private static byte[] BuildPostBody(Dictionary<string, string> parameters)
        {
            // Keys and values are appended as given, without URL encoding. For example, {sn: A,
            // mn: B} becomes "sn=A&mn=B" once the trailing ampersand is removed. The dictionary
            // must hold at least one entry, because removing the last character of an empty
            // builder throws ArgumentOutOfRangeException.
            var requestBodyMessage = new StringBuilder();
            foreach (var key in parameters.Keys)
            {
                requestBodyMessage.Append(key);
                requestBodyMessage.Append('=');
                requestBodyMessage.Append(parameters[key]);
                requestBodyMessage.Append('&');
            }
            requestBodyMessage.Remove(requestBodyMessage.Length - 1, 1);
            var encoding = new System.Text.UTF8Encoding();
            return encoding.GetBytes(requestBodyMessage.ToString());
        }

        /// <summary>
        /// Check connection to activation server
        /// </summary>  
        internal static bool IsActivationServerReachable()
        {
            bool result = false;
            try
            {
                PingOptions options = new PingOptions();
                Ping pingSender = new Ping();
                string host = "activation.licensing.example";
                byte[] buffer = new byte[32];
                int timeout = 1000;
                // Sends one ping with a one-second timeout and a 32-byte buffer. Any non-success
                // reply or exception, such as an unresolvable host, results in false.
                PingReply reply = pingSender.Send(host, timeout, buffer, options);
                if (reply.Status == IPStatus.Success)
                    result = true;
            }
            catch { }
            return result;
        }
    }
}
