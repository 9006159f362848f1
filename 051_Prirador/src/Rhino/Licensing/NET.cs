/*
 * Sends form-encoded POST requests to a service and checks whether a fixed host answers.
 * SendRequest builds the body with BuildPostBody, posts it to baseUrl joined to the method name by
 * a slash, and returns the whole response text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;

namespace Rhino.Licensing
{
    class NET
    {
        internal static string SendRequest(string baseUrl, string method, Dictionary<string, string> parameters)
        {
            try
            {
                byte[] data = BuildPostBody(parameters);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseUrl + "/" + method);
                request.Method = "POST";
                request.KeepAlive = false;
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = data.Length;
                // The timeout is in milliseconds, so 30 seconds; a timeout surfaces as the plain
                // Exception thrown below.
                request.Timeout = 30000;
                string answer = string.Empty;

                Stream s = request.GetRequestStream();
                s.Write(data, 0, data.Length);

                using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    answer = reader.ReadToEnd();
                }

                return answer;
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as a plain Exception that carries only the original
                // message, so callers cannot catch by the original exception type.
                throw new Exception(ex.Message);
            }
        }

        private static byte[] BuildPostBody(Dictionary<string, string> keyValues)
        {
            StringBuilder sb = new StringBuilder();            
            foreach (string key in keyValues.Keys)
            {
                sb.Append(key);
                sb.Append('=');
                sb.Append(keyValues[key]);
                sb.Append('&');
            }
            // Drops the trailing '&' left by the loop. For example, the pairs sn=A and mn=B give
            // the body sn=A&mn=B.
            sb.Remove(sb.Length - 1, 1);

            return new System.Text.UTF8Encoding().GetBytes(sb.ToString());
        }

        /// <summary>
        /// Returns true only when a GET to the fixed host answers 200. Any exception yields false,
        /// including the WebException that GetResponse raises for error statuses.
        /// </summary>
        internal static bool TestConnectivity()
        {
            bool connectionExists = false;
            try
            {                
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://activation.vendor.example");
                if (((HttpWebResponse)request.GetResponse()).StatusCode == HttpStatusCode.OK)
                {
                    connectionExists = true;
                }
            }
            catch { }

            return connectionExists;
        }
    }
}
