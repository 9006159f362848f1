/*
 * Calls the taxonomy web service from the browser client. Each public Async method builds a JSON
 * body from the configured properties, and CallAsync posts it with a fresh WebClient. A matching
 * private handler then renames "__type" to "Type", deserializes the reply with JsonHelper and
 * raises the matching event. The properties must be set before a call, because they are read only
 * when the body is built. Results and failures both arrive through the events: a failed or
 * unreadable reply is reported with a null result and the exception.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Windows.Browser;
using System.Globalization;
using Prirador.SharePoint.FileUploader;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    public class TaxonomyInternalServiceClient
    {
        /// <summary>
        /// Each event is raised once per completed call that has subscribers, carrying the
        /// deserialized list or null plus the error, cancel flag and caller state.
        /// </summary>
        public event EventHandler<GetChildTermsInTermWithPagingComletedEventArgs>        GetChildTermsInTermWithPagingComleted;
        public event EventHandler<GetChildTermsInTermWithPagingComletedEventArgs>        GetChildTermsInTermSetWithPagingComleted;
        public event EventHandler<GetSuggestionsComletedEventArgs>                       GetSuggestionsComleted;
        public event EventHandler<PreloadTermsForTermWithPagingEventArgs>                PreloadTermsForTermWithPagingCompleted;
        public event EventHandler<PreloadTermsForTermWithPagingEventArgs>                PreloadTermsForTermSetWithPagingCompleted;

        #region Properties
        
        /// <summary>
        /// Base address; CallAsync appends "/" and the service method name.
        /// </summary>
        public string WebServiceUrl { get; set; }
        /// <summary>
        /// Inserted into the request JSON as-is; it becomes sspId, or sspList for suggestions.
        /// </summary>
        public string SspId { get; set; }
        public string TermSetId { get; set; }
        /// <summary>
        /// Used as the term node when no parent id is given, and sent as anchorId for suggestions.
        /// </summary>
        public string AnchorId { get; set; }
        /// <summary>
        /// Sent as the lcid field of every request body.
        /// </summary>
        public int Language { get; set; }
        /// <summary>
        /// Fills both isSpanTermStores and isSpanTermSets in suggestion requests only.
        /// </summary>
        public bool IsKeyword { get; set; }

        #endregion

        public TaxonomyInternalServiceClient() { Language = 1033; }

        #region Private Methods

        /// <summary>
        /// A new WebClient per call means each completion handler is attached to exactly one
        /// request, so replies can't reach another call's handler.
        /// </summary>
        private void CallAsync(string method, string data, UploadStringCompletedEventHandler handler, object userState)
        {
            WebClient client = new WebClient();
            client.UseDefaultCredentials = true;
            client.Headers["Content-Type"] = "application/json; charset=utf-8";
            // Copies the page's request digest, if the page has that element, into the
            // x-requestdigest header.
            HtmlElement ele = HtmlPage.Document.GetElementById("__REQUESTDIGEST");
            if (ele != null)
            {
                client.Headers["x-requestdigest"] = ele.GetAttribute("value");
            }
            if (handler != null)
            {
                client.UploadStringCompleted += handler;
            }
            // userState is returned as e.UserState, which the handlers put into the event
            // arguments so callers can match replies to requests.
            client.UploadStringAsync(new Uri(WebServiceUrl + "/" + method), "POST", data, userState);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Passing null makes the request use AnchorId as the parent node.
        /// </summary>
        public void GetChildTermsInTermWithPagingAsync(object state)
        {
            GetChildTermsInTermWithPagingAsync(null, state);
        }
        public void GetChildTermsInTermWithPagingAsync(string parentNodeId, object state)
        {
            // Doubled braces are literal JSON braces. {0} is currentChildId, {1} sspId, {2}
            // termsetId, {3} the node guid and {4} lcid.
            string format = "{{\"sspId\":\"{1}\",\"lcid\":{4},\"includeDeprecated\":false,\"includeNoneTaggableTermset\":false," +
                            "\"webId\":\"00000000-0000-0000-0000-000000000000\",\"listId\":\"00000000-0000-0000-0000-000000000000\"," +
                            "\"guid\":\"{3}\",\"termsetId\":\"{2}\",\"includeCurrentChild\":true,\"currentChildId\""+
                            ":\"{0}\",\"pagingForward\":true,\"pageLimit\":10000}}";
            // An empty or null parentNodeId falls back to AnchorId; currentChildId is always
            // Guid.Empty.
            string data = String.Format(format, Guid.Empty, SspId, TermSetId, String.IsNullOrEmpty(parentNodeId) ? AnchorId : parentNodeId, Language);
            this.CallAsync("GetChildTermsInTermWithPaging", data, this.GetChildTermsInTermWithPagingCompletedHandle, state);
        }
        private void GetChildTermsInTermWithPagingCompletedHandle(object sender, UploadStringCompletedEventArgs e)
        {
            try
            {
                // Reading e.Result throws when the call failed or was cancelled, so those cases
                // end in the catch branch and are reported with a null result.
                string response = e.Result;
                // The JSON helper then maps the service's "__type" member onto the Type property.
                response = response.Replace("\"__type\"", "\"Type\"");
                GetChildTermsInTermWithPagingResponse responseObject = JsonHelper.FromJson<GetChildTermsInTermWithPagingResponse>(response);
                List<TermStoreGenericObject> result = responseObject.d.Content;
                if (GetChildTermsInTermWithPagingComleted != null)
                {
                    GetChildTermsInTermWithPagingComleted(this, new GetChildTermsInTermWithPagingComletedEventArgs(result, e.Error, e.Cancelled, e.UserState));
                }
            }
            catch (Exception ex)
            {
                // This also catches deserialization errors and a missing d, reporting them through
                // the same event with a null result.
                if (GetChildTermsInTermWithPagingComleted != null)
                {
                    GetChildTermsInTermWithPagingComleted(this, new GetChildTermsInTermWithPagingComletedEventArgs(null, ex, e.Cancelled, e.UserState));
                }
            }
        }

        public void GetChildTermsInTermSetWithPagingAsync(object state)
        {
            // Here the term set id goes into guid ({2}), and currentChildId ({0}) is Guid.Empty.
            string format = "{{\"sspId\":\"{1}\",\"lcid\":{4},\"includeDeprecated\":false,\"includeNoneTaggableTermset\":false," +
                            "\"webId\":\"00000000-0000-0000-0000-000000000000\",\"listId\":\"00000000-0000-0000-0000-000000000000\"," +
                            "\"guid\":\"{2}\",\"includeCurrentChild\":true,\"currentChildId\":\"{0}\",\"pagingForward\":true,\"pageLimit\":10000}}";
            string data = String.Format(format, Guid.Empty, SspId, TermSetId, AnchorId, Language);
            this.CallAsync("GetChildTermsInTermSetWithPaging", data, this.GetChildTermsInTermSetWithPagingCompletedHandle, state);
        }
        private void GetChildTermsInTermSetWithPagingCompletedHandle(object sender, UploadStringCompletedEventArgs e)
        {
            try
            {
                string response = e.Result;
                response = response.Replace("\"__type\"", "\"Type\"");
                // Reuses the term reply type, since both methods return a d.Content list of
                // TermStoreGenericObject.
                GetChildTermsInTermWithPagingResponse responseObject = JsonHelper.FromJson<GetChildTermsInTermWithPagingResponse>(response);
                List<TermStoreGenericObject> result = responseObject.d.Content;
                if (GetChildTermsInTermSetWithPagingComleted != null)
                {
                    GetChildTermsInTermSetWithPagingComleted(this, new GetChildTermsInTermWithPagingComletedEventArgs(result, e.Error, e.Cancelled, e.UserState));
                }
            }
            catch (Exception ex)
            {
                if (GetChildTermsInTermSetWithPagingComleted != null)
                {
                    GetChildTermsInTermSetWithPagingComleted(this, new GetChildTermsInTermWithPagingComletedEventArgs(null, ex, e.Cancelled, e.UserState));
                }
            }
        }

        public void GetSuggestionsAsync(string startText, object state)
        {
            // {0} start text, {1} sspList, {2} termSetList, {3} anchorId, {4} lcid. {5} fills both
            // span flags with the same value.
            string format = "{{\"start\":\"{0}\",\"lcid\":{4},\"sspList\":\"{1}\",\"termSetList\":\"{2}\",\"anchorId\":\"{3}\",\"isSpanTermStores\":{5},"+
                            "\"isSpanTermSets\":{5},\"isIncludeUnavailable\":false,\"isIncludeDeprecated\":false,\"isAddTerms\":false,"+
                            "\"isIncludePathData\":false,\"excludeKeyword\":false,\"excludedTermset\":\"00000000-0000-0000-0000-000000000000\"}}";
            // Backslashes are escaped before quotes so the added backslashes aren't doubled again:
            // a"b becomes a\"b. A null start text formats as an empty string.
            string escapedText = startText == null ? null : startText.Replace("\\", "\\\\").Replace("\"", "\\\"");
            // bool.ToString gives "True" or "False", and lower-casing turns it into the JSON
            // literal true or false.
            string data = String.Format(format, escapedText, SspId, TermSetId, AnchorId, Language, IsKeyword.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
            this.CallAsync("GetSuggestions", data, this.GetSuggestionsCompletedHandle, state);
        }
        private void GetSuggestionsCompletedHandle(object sender, UploadStringCompletedEventArgs e)
        {
            try
            {
                string response = e.Result;
                response = response.Replace("\"__type\"", "\"Type\"");
                GetSuggestionsResponse responseObject = JsonHelper.FromJson<GetSuggestionsResponse>(response);
                // The event carries the group list; each group holds its own suggestion list.
                List<SuggestionGroupReturnObject> result = responseObject.d.Groups;
                if (GetSuggestionsComleted != null)
                {
                    GetSuggestionsComleted(this, new GetSuggestionsComletedEventArgs(result, e.Error, e.Cancelled, e.UserState));
                }
            }
            catch (Exception ex)
            {
                if (GetSuggestionsComleted != null)
                {
                    GetSuggestionsComleted(this, new GetSuggestionsComletedEventArgs(null, ex, e.Cancelled, e.UserState));
                }
            }
        }

        public void PreloadTermsForTermWithPagingAsync(string parentId, object state)
        {
            string format = "{{\"sspId\":\"{1}\",\"lcid\":{4},\"includeDeprecated\":false,\"includeNoneTaggableTermset\":false,"+
                            "\"webId\":\"00000000-0000-0000-0000-000000000000\",\"listId\":\"00000000-0000-0000-0000-000000000000\","+
                            "\"guid\":\"{3}\",\"termsetId\":\"{2}\",\"pageLimit\":10000}}";
            // The request identifies the node by parentId ({3}); a null or empty parentId falls
            // back to AnchorId.
            string data = String.Format(format, parentId, SspId, TermSetId, String.IsNullOrEmpty(parentId) ? AnchorId : parentId, Language);
            // The caller's state comes back in the event arguments.
            this.CallAsync("PreloadTermsForTermWithPaging", data, this.PreloadTermsForTermWithPagingCompletedHandle, state);
        }
        private void PreloadTermsForTermWithPagingCompletedHandle(object sender, UploadStringCompletedEventArgs e)
        {
            try
            {
                string response = e.Result;
                response = response.Replace("\"__type\"", "\"Type\"");
                // Preload replies deserialize to a d.Content list of TermStoreGenericParent.
                PreloadTermsForTermResponse responseObject = JsonHelper.FromJson<PreloadTermsForTermResponse>(response); 
                List<TermStoreGenericParent> result = responseObject.d.Content;
                if (PreloadTermsForTermWithPagingCompleted != null)
                {
                    PreloadTermsForTermWithPagingCompleted(this, new PreloadTermsForTermWithPagingEventArgs(result, e.Error, e.Cancelled, e.UserState));
                }
            }
            catch (Exception ex)
            {
                if (PreloadTermsForTermWithPagingCompleted != null)
                {
                    PreloadTermsForTermWithPagingCompleted(this, new PreloadTermsForTermWithPagingEventArgs(null, ex, e.Cancelled, e.UserState));
                }
            }
        }
        /// <summary>
        /// Takes no caller state and sends null, so subscribers always get a null UserState.
        /// </summary>
        public void PreloadTermsForTermSetWithPagingAsync(string parentId) 
        {
            // The term set id fills guid ({2}); lcid is {4} and sspId is {1}.
            string format = "{{\"sspId\":\"{1}\",\"lcid\":{4},\"includeDeprecated\":false,\"includeNoneTaggableTermset\":false,"+
                            "\"webId\":\"00000000-0000-0000-0000-000000000000\",\"listId\":\"00000000-0000-0000-0000-000000000000\","+
                            "\"guid\":\"{2}\",\"pageLimit\":10000}}";
            string data = String.Format(format, parentId, SspId, TermSetId, AnchorId, Language);
            this.CallAsync("PreloadTermsForTermSetWithPaging", data, this.PreloadTermsForTermSetWithPagingCompletedHandle, null);
        }
        private void PreloadTermsForTermSetWithPagingCompletedHandle(object sender, UploadStringCompletedEventArgs e)
        {
            try
            {
                string response = e.Result;
                response = response.Replace("\"__type\"", "\"Type\"");
                PreloadTermsForTermResponse responseObject = JsonHelper.FromJson<PreloadTermsForTermResponse>(response);
                List<TermStoreGenericParent> result = responseObject.d.Content;
                if (PreloadTermsForTermSetWithPagingCompleted != null)
                {
                    PreloadTermsForTermSetWithPagingCompleted(this, new PreloadTermsForTermWithPagingEventArgs(result, e.Error, e.Cancelled, e.UserState));
                }
            }
            catch (Exception ex)
            {
                if (PreloadTermsForTermSetWithPagingCompleted != null)
                {
                    PreloadTermsForTermSetWithPagingCompleted(this, new PreloadTermsForTermWithPagingEventArgs(null, ex, e.Cancelled, e.UserState));
                }
            }
        }
        #endregion
    }
}
