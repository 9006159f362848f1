/*
 * Calls a server-side handler under the site's _layouts path through Begin/End asynchronous pairs,
 * one pair per handler method. Each Begin call builds a GET URL carrying the encoded base URL, the
 * method name, the encoded input and a day stamp. It sends the user's default credentials, plus
 * the request digest when one is set, and stores the request and callback in fields. The shared
 * ProcessRequestCallback forwards completion to that stored callback, and the matching End call
 * reads the response as UTF-8 text from the stored request. Because both live in single fields,
 * each End must run before the next Begin on the same instance.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Windows.Browser;

namespace Prirador.SharePoint.FileUploader
{
    internal class UploadUtilityClient 
    {
        /// <summary>
        /// Request built by the most recent Begin call; every End method reads its response from
        /// here.
        /// </summary>
        private WebRequest request;
        /// <summary>
        /// Callback given to the most recent Begin call, invoked by ProcessRequestCallback.
        /// </summary>
        private AsyncCallback callBack;
        private string baseUrl;
        /// <summary>
        /// When non-empty, sent as the x-requestdigest header on every request.
        /// </summary>
        string digest;

        public UploadUtilityClient()
        {
        }

        public string BaseUrl
        {
            get { return baseUrl; }
            set { baseUrl = value; }
        }

        public string Digest
        {
            get { return digest; }
            set { digest = value; }
        }

        /// <summary>
        /// Eight-digit local date stamp sent as the t parameter, so the URL changes once a day.
        /// </summary>
        private string TS()
        {
            return DateTime.Today.ToString("yyyyMMdd");
        }

        public void BeginResolvePrincipal(string input, AsyncCallback callback, object state)
		{
			callBack = callback;
            // Placeholders are numbered out of order: {0} is the encoded source, {1} the encoded
            // input, {2} the method name and {3} the stamp.
            request = WebRequest.Create(new Uri(
                string.Format(this.BaseUrl + "/_layouts/15/Prirador.SharePoint.FileUploader/UploadUtility.ashx?source={0}&method={2}&input={1}&t={3}",
                HttpUtility.UrlEncode(this.BaseUrl),
                HttpUtility.UrlEncode(input),
                "ResolvePrincipal",
                TS()
                )));

            request.Method = "GET";
            // Makes the handler see the current user's credentials.
            request.UseDefaultCredentials = true;

            if (!string.IsNullOrEmpty(this.Digest))
            {
                request.Headers["x-requestdigest"] = this.Digest;
            }

            // The caller's state comes back as AsyncState on the IAsyncResult handed to the
            // callback.
            request.BeginGetResponse(new AsyncCallback(ProcessRequestCallback), state);
        }

        /// <summary>
        /// Runs when the response is ready and passes the same IAsyncResult on, which the caller
        /// must give to the matching End method; nothing runs if no callback was supplied.
        /// </summary>
        private void ProcessRequestCallback(IAsyncResult result)
		{
			if (callBack != null)
			{
				callBack(result);
			}
		}

        /// <summary>
        /// EndGetResponse throws if the request failed; otherwise the whole body is read as UTF-8
        /// and parsed by ResourceInfoCollection.Parse.
        /// </summary>
        public ResourceInfoCollection EndResolvePrincipal(IAsyncResult result)
        {
            var response = request.EndGetResponse(result);

            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string str = reader.ReadToEnd();
                return ResourceInfoCollection.Parse(str);
            }
        }


        public void BeginLoadListSchema(string input, AsyncCallback callback, object state)
        {
            callBack = callback;
            request = WebRequest.Create(new Uri(
                string.Format(this.BaseUrl + "/_layouts/15/Prirador.SharePoint.FileUploader/UploadUtility.ashx?source={0}&method={2}&input={1}&t={3}",
                HttpUtility.UrlEncode(this.BaseUrl),
                HttpUtility.UrlEncode(input),
                "LoadListSchema",
                TS()
                )));

            request.Method = "GET";
            request.UseDefaultCredentials = true;

            if (!string.IsNullOrEmpty(this.Digest))
            {
                request.Headers["x-requestdigest"] = this.Digest;
            }

            request.BeginGetResponse(new AsyncCallback(ProcessRequestCallback), state);
        }

        /// <summary>
        /// Returns the body text unparsed, leaving its interpretation to the caller.
        /// </summary>
        public string EndLoadListSchema(IAsyncResult asyncResult)
        {
            var response = request.EndGetResponse(asyncResult);

            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string str = reader.ReadToEnd();
                return str;
            }
        }



        public void BeginBdcValidate(string entityNamespace, string entityName, string input, AsyncCallback callback, object state)
        {
            callBack = callback;
            // Same URL shape as the other calls, with the encoded entity namespace and name added
            // as {4} and {5}.
            request = WebRequest.Create(new Uri(
                string.Format(this.BaseUrl + "/_layouts/15/Prirador.SharePoint.FileUploader/UploadUtility.ashx?source={0}&method={2}&input={1}&entityNamespace={4}&entityName={5}&t={3}",
                HttpUtility.UrlEncode(this.BaseUrl),
                HttpUtility.UrlEncode(input),
                "BdcValidate",
                TS(),
                HttpUtility.UrlEncode(entityNamespace),
                HttpUtility.UrlEncode(entityName)
                )));

            request.Method = "GET";
            request.UseDefaultCredentials = true;

            if (!string.IsNullOrEmpty(this.Digest))
            {
                request.Headers["x-requestdigest"] = this.Digest;
            }

            request.BeginGetResponse(new AsyncCallback(ProcessRequestCallback), state);
        }

        /// <summary>
        /// Returns the raw response text; what counts as a valid result is left to the caller.
        /// </summary>
        public string EndBdcValidate(IAsyncResult result)
        {
            var response = request.EndGetResponse(result);

            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string str = reader.ReadToEnd();
                return str;
            }
        }

        public void BeginBdcGetModelData(string entityNamespace, string entityName, string filterName, string input, int pageIndex, int pageSize, AsyncCallback callback, object state)
        {
            callBack = callback;
            // Text arguments are URL-encoded, while pageIndex {7} and pageSize {8} are written as
            // plain integers.
            request = WebRequest.Create(new Uri(
                string.Format(this.BaseUrl + "/_layouts/15/Prirador.SharePoint.FileUploader/UploadUtility.ashx?source={0}&method={2}&input={1}&entityNamespace={4}&entityName={5}&filterName={6}&pageIndex={7}&pageSize={8}&t={3}",
                HttpUtility.UrlEncode(this.BaseUrl),
                HttpUtility.UrlEncode(input),
                "BdcGetModelData",
                TS(),
                HttpUtility.UrlEncode(entityNamespace), 
                HttpUtility.UrlEncode(entityName),
                HttpUtility.UrlEncode(filterName),
                pageIndex,
                pageSize
                )));

            request.Method = "GET";
            request.UseDefaultCredentials = true;

            if (!string.IsNullOrEmpty(this.Digest))
            {
                request.Headers["x-requestdigest"] = this.Digest;
            }

            request.BeginGetResponse(new AsyncCallback(ProcessRequestCallback), state);
        }

        /// <summary>
        /// Like the other End methods, it expects the IAsyncResult from the callback of its own
        /// Begin call.
        /// </summary>
        public string EndBdcGetModelData(IAsyncResult result)
        {
            var response = request.EndGetResponse(result);

            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string str = reader.ReadToEnd();
                return str;
            }
        }
    }

}
