/*
 * Posts form-encoded data to a remote activation service and returns the raw response text; it can
 * also probe whether that service answers. PostToService appends the method name to the base URL,
 * encodes the dictionary with GetFormDataBytes, and writes it as the request body with a 30 second
 * timeout. It then reads the whole response as a string. Any failure is rethrown as a plain
 * Exception that keeps only the original message.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Threading;
using System.Collections.Generic;

namespace Rhino.Licensing
{
    class ActivationClient
    {

        internal static string PostToService(string url, string method, Dictionary<string,string> data){
            try
            {
                byte[] byteData = GetFormDataBytes(data);
                string urlNow = url + @"/" + method;

                // LOAD URL
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(urlNow);
                req.Method = "POST";
                req.KeepAlive = false;
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = byteData.Length;
                req.Timeout = 30 * 1 * 1000; //30 seconds wait for web service response

                // Post FORM values
                HttpWebResponse res = null;
                string result = string.Empty;
                Stream reqStream = req.GetRequestStream();
                reqStream.Write(byteData, 0, byteData.Length);
                res = (HttpWebResponse)req.GetResponse();
                using (StreamReader sr = new StreamReader(res.GetResponseStream()))
                    result = sr.ReadToEnd();
                return result;
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
        }
        /// <summary>
        /// Joins key=value pairs with '&amp;', appending keys and values exactly as given, then
        /// trims the trailing '&amp;'. For example, {sn:A, mn:B} becomes "sn=A&amp;mn=B". An empty
        /// dictionary makes the trim call Remove(-1,1), which throws.
        /// </summary>
        private static byte[] GetFormDataBytes(Dictionary<string, string> postVars)
        {
            var output = new StringBuilder();
            foreach (string postKey in postVars.Keys)
            {
                output.Append(postKey); 
                output.Append('='); 
                output.Append(postVars[postKey]);
                output.Append('&'); 
            }
            output.Remove(output.Length - 1,1);

            UTF8Encoding enc = new UTF8Encoding();
            return enc.GetBytes(output.ToString());
        }

        /// <summary>
        /// Returns true only when a plain GET gets a 200 status back; any exception, including a
        /// timeout or an error status reported as WebException, yields false.
        /// </summary>
        internal static bool IsServiceReachable()
        {
            bool up = false;
            try
            {
                string url = "http://activation.vendor.example";
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                if (res.StatusCode == HttpStatusCode.OK)
                    up = true;
            }
            catch { }
            return up;
        }
    }
}
