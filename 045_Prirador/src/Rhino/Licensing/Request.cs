/*
 * HTTP and reachability helpers for the licensing code. PostRequest sends form parameters built by
 * GetBytes to a service method and returns the response body as text. CanReachActivationServer
 * pings the activation host and returns true only on a successful reply.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;

namespace Rhino.Licensing
{
    class Request
    {
        internal static string PostRequest(string url, string method, Dictionary<string, string> Params)
        {    
            try
            {
                byte[] bytes;

                bytes = GetBytes(Params);

                // The method name is appended as a path segment, so a service URL ending in
                // Svc.asmx with method Get gives Svc.asmx/Get.
                string requestString = url + "/" + method;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestString);
                request.Method = "POST";
                request.KeepAlive = false;
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bytes.Length;
                // 30000 milliseconds, so the request waits at most 30 seconds.
                request.Timeout = 30000;

                HttpWebResponse response = null;

                string resultString = string.Empty;

                // The body is written before GetResponse, and its length must equal the
                // ContentLength set above.
                request.GetRequestStream().Write(bytes, 0, bytes.Length);

                response = (HttpWebResponse)request.GetResponse();
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    resultString = reader.ReadToEnd();
                }

                return resultString;
            }
            catch (Exception ex)
            {
                // Only the message is kept, so callers see a plain Exception without the original
                // type, inner exception or stack.
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Joins the pairs as key=value separated by &amp;, then drops the trailing &amp;; values
        /// are not URL-encoded. For sn=A and mn=B the body is 'sn=A&amp;mn=B'. An empty dictionary
        /// makes Remove start at -1 and throw.
        /// </summary>
        static byte[] GetBytes(Dictionary<string, string> Params)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (string key in Params.Keys)
            {
                stringBuilder.Append(key);
                stringBuilder.Append('=');
                stringBuilder.Append(Params[key]);
                stringBuilder.Append('&');
            }
            stringBuilder.Remove(stringBuilder.Length - 1, 1);

            UTF8Encoding encoding = new UTF8Encoding();

            return encoding.GetBytes(stringBuilder.ToString());
        }

        internal static bool CanReachActivationServer()
        {
            bool serverIsAlive = false;
            try
            {
                System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();
                string host = "activation.licensing-service.example";
                // Sends a 32-byte zero buffer with a one-second timeout. Any status other than
                // Success, or any exception, gives false.
                byte[] buffer = new byte[32];
                int timeout = 1000;
                System.Net.NetworkInformation.PingOptions pingOptions = new System.Net.NetworkInformation.PingOptions();
                System.Net.NetworkInformation.PingReply reply = pingSender.Send(host, timeout, buffer, pingOptions);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    serverIsAlive = true;
                }
                else
                {
                    serverIsAlive = false;
                }
            }
            catch
            {
                serverIsAlive = false;
            }

            return serverIsAlive;
        }
    }
}
