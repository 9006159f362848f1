/*
 * Wraps the two HTTP calls the licensing code makes. The first is a form-encoded POST to a
 * web-service method, which returns the response body as a string; SubscriptionManager uses it to
 * fetch licenses. The second is a reachability probe that never throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

using Microsoft.SharePoint;

namespace Rhino.Licensing
{
    using Microsoft.SharePoint.WebPartPages;

    internal class ActivationWebClient
    {
        internal static string PostToWebService(string url, string functionName, Dictionary<string, string> data)
        {
            try
            {
                byte[] buffer = ParseData(data);
                // The method name is appended as a path segment: url ".../Service.asmx" with
                // "GetSubscription" targets ".../Service.asmx/GetSubscription".
                var wr = (HttpWebRequest)WebRequest.Create(url + "/" + functionName);
                wr.Method = "POST";
                wr.KeepAlive = false;
                wr.ContentType = "application/x-www-form-urlencoded";
                wr.ContentLength = buffer.Length;
                wr.Timeout = 30 * 1000;
                
                var respContent = string.Empty;
                Stream postData = wr.GetRequestStream();
                postData.Write(buffer, 0, buffer.Length);
                var resp = (HttpWebResponse)wr.GetResponse();

                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    respContent = sr.ReadToEnd();
                }                
                return respContent;
            }
            catch (Exception ex)
            {
                // Any failure reaches the caller as a plain Exception carrying only the original
                // message, without the original type or inner exception.
                throw new Exception(ex.Message);
            }
        }

        private static byte[] ParseData(Dictionary<string, string> data)
        {
            var sb = new StringBuilder();

            foreach (var pair in data)
            {
                sb.Append(pair.Key);
                sb.Append('=');
                sb.Append(pair.Value);
                sb.Append('&');
            }
            // Drops the trailing '&', so {sn=A, mn=B} becomes "sn=A&mn=B". The dictionary must
            // hold at least one pair; with none, Remove(-1, 1) throws.
            sb.Remove(sb.Length - 1, 1);
            var encoding = new UTF8Encoding();
            return encoding.GetBytes(sb.ToString());
        }

        internal static bool IsActivationServiceReachable()
        {
            bool reachable = false;
            try
            {
                var sitThatShouldBeReachable = (HttpWebRequest) WebRequest.Create("http://subscriptions.example");
                var resp = (HttpWebResponse) sitThatShouldBeReachable.GetResponse();
                // Only a 200 answer counts. GetResponse throws on error statuses, which lands in
                // the catch and yields false.
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    reachable = true;
                }

            }
            catch
            {
                // if there is something wrong, we swallow the error
                // and report false
            }
            return reachable;
        }
    }
}
