/*
 * Collects social feed items from configured data sources, which are Twitter timelines and RSS or
 * Atom URLs, renders each item to HTML through an XSLT and returns them newest first. GetFeeds
 * runs the loop and sends each source to GetTwitterFeeds or GetRSS. Each of those checks FeedCache
 * under a per-key lock, fetches and post-processes on a miss, then wraps every item with the
 * serialized client and source settings in a MyFeed element and runs it through Transform2. A
 * source that throws becomes one error row instead of failing the whole call. The Twitter helpers
 * also post and delete tweets and run the OAuth request-token then access-token exchange. The
 * MapPath calls need a live HttpContext.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Web;
using System.ServiceModel.Syndication;
using System.Linq;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Web.UI;
using System.Globalization;
using System.Collections;
using System.Reflection;
using Hammock.Web;
using Hammock;
using Hammock.Authentication.OAuth;
using Hammock.Authentication;
using TweetSharp;
using Microsoft.SharePoint;
using Prirador.SharePoint.SocialAggregator.Dto;
using Prirador.SharePoint.SocialAggregator.Caching;
using System.Xml.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Prirador.SharePoint.SocialAggregator
{
    /// <summary>
    /// Stateless static helper; the only process-wide effect is the certificate callback hooked in
    /// the static constructor, and per-key caching is delegated to FeedCache.
    /// </summary>
    public class FeedHelper
    {
        /// <summary>
        /// Runs once, before the first use of any FeedHelper member. The handler is added to the
        /// process-wide ServicePointManager callback, so it judges every HTTPS request in the app
        /// domain, including the WebClient and Twitter calls below. Because the callback is a
        /// multicast delegate, when other handlers are also attached, the last one's return value
        /// decides.
        /// </summary>
        static FeedHelper()
        {
            ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
        }

        public static PriradorFeeds GetFeeds(DateTime lastUpdate, FeedConfig config, FeedDataSources sources)
        {

            // Holds items from every source, including error rows, before the newest-first sort.
            List<FeedItem> data = new List<FeedItem>();
            foreach (FeedDataSource datasource in sources.DataSource)
            {
                try
                {
                    // A missing Enabled key means enabled. A value bool.Parse cannot read throws,
                    // is caught below and turns into an error row for this source.
                    if (datasource.DataSourceParams.ContainsKey("Enabled") && !bool.Parse(datasource.DataSourceParams["Enabled"]))
                        continue;
                    FeedItem[] items = null;
                    if (datasource.DataSourceType.Equals(DataSourceListType.Twitter.ToString()))
                    {
                        // Returns null when the Twitter rate limit is used up, so that source
                        // silently adds nothing.
                        items = GetTwitterFeeds(config, datasource);
                    }
                    else if (datasource.DataSourceType.Equals(DataSourceListType.RSS.ToString()))
                    {
                        items = GetRSS(config, datasource, lastUpdate);
                    }
                    if (items != null)
                        data.AddRange(items);

                }
                catch (Exception ex)
                {
                    // WriteErrorRow runs inside this catch block, so if it throws itself (for
                    // example, the XSLT fails to load), that exception leaves GetFeeds and the
                    // remaining sources are not processed.
                    FeedItem item = WriteErrorRow(datasource,config,ex);
                    if (item != null)
                    {
                        data.Add(item);
                    }
                }
            }
            List<FeedItem> allItems = new List<FeedItem>();

            // Starts from the caller's lastUpdate, so the returned LastUpdate never moves
            // backwards. For example, with lastUpdate 10:00 and items at 09:30 and 10:15, the
            // result is 10:15; with no items it stays 10:00.
            DateTime newUpdateTime = lastUpdate;
            foreach (FeedItem item in data)
            {
                if (item.LastUpdated > newUpdateTime)
                {
                    newUpdateTime = item.LastUpdated;
                }
                allItems.Add(item);
            }
            PriradorFeeds fs = new PriradorFeeds();
            // OrderByDescending is stable, so items with equal timestamps keep their source order.
            fs.Items = allItems.OrderByDescending(i => i.LastUpdated).ToArray();
            fs.LastUpdate = newUpdateTime;
            return fs;
        }

        /// <summary>
        /// Posts a tweet for a Twitter data source and reports the outcome in an OperationResult
        /// instead of throwing. The _pin, _Token and _TokenSecret keys must exist; reading them and
        /// GetRateLimit sit outside the try, so a missing key or a failed rate-limit call
        /// propagates to the caller.
        /// </summary>
        public static OperationResult CreateFeedItem(FeedDataSource source, string text)
        {
            OperationResult result = new OperationResult();
            // Starts as an error, so every path that does not reach the success branch reports
            // failure.
            result.IsError = true;
            if (source.DataSourceType.Equals(DataSourceListType.Twitter.ToString()))
            {
                string pin = source.DataSourceParams["_pin"];
                string token = source.DataSourceParams["_Token"];
                string secret = source.DataSourceParams["_TokenSecret"];
                TwitterRateLimitStatus status = GetRateLimit(token,secret);

                // Checked before sending so a known exhausted limit returns ErrorCode "1" without
                // calling the service.
                if (status.RemainingHits == 0)
                {
                    result.IsError = true;
                    result.ErrorCode = "1";
                    result.ErrorMessage = "hourly update limit is reached, please try again later";
                    return result;
                }
                try
                {
                    SendStatus(text, token, secret);
                    // Removes the cache entry whose key is built from the _pin value, so a cached
                    // timeline under that key is not served after the post.
                    string key = FeedCache.CreateCacheKey(pin);
                    FeedCache.Remove(key);
                    result.IsError = false;
                    result.Param1 = "successfully updated";
                }
                catch (Exception ex)
                {
                    // A send failure sets no ErrorCode; the exception message goes into Param1,
                    // the same field the success text uses.
                    result.IsError = true;
                    result.Param1 = ex.Message;
                }
                return result;
            }
            else
            {
                result.ErrorCode = "2";
                result.ErrorMessage = "no datasource found";
                return result;
            }
        }

        /// <summary>
        /// Deletes a tweet by id for a Twitter data source. Any other source type returns IsError
        /// true with no code or message. On success, Param2 carries the id of the status the
        /// service returned.
        /// </summary>
        public static OperationResult DeleteFeedItem(FeedDataSource source, string id)
        {
            OperationResult result = new OperationResult();
            result.IsError = true;
            if (source.DataSourceType.Equals(DataSourceListType.Twitter.ToString()))
            {
                string token = source.DataSourceParams["_Token"];
                string secret = source.DataSourceParams["_TokenSecret"];
                TwitterRateLimitStatus status = GetRateLimit(token, secret);

                if (status.RemainingHits == 0)
                {
                    result.ErrorCode = "1";
                    result.ErrorMessage = "hourly update limit is reached, please try again later";
                    return result;
                }
                try
                {
                    // long.Parse runs inside the try, so a non-numeric id ends up as an error
                    // result with the parse message in Param1.
                    TwitterStatus st = RemoveStatus(id, token, secret);
                    result.IsError = false;
                    result.Param1 = "successfully removed item";
                    result.Param2 = st.Id.ToString();
                }
                catch (Exception ex)
                {
                    result.IsError = true;
                    result.Param1 = ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns rendered tweets for one data source, using a cached status array keyed by the
        /// _screenname value. On a miss, it checks again under the key's lock so that only one
        /// request fetches while concurrent requests wait and then read the new entry. The cache
        /// lifetime is derived from the remaining rate limit.
        /// </summary>
        private static FeedItem[] GetTwitterFeeds(FeedConfig config, FeedDataSource datasource)
        {
            TwitterStatus[] statuses = null;
            string cacheKey = string.Empty;
            string screenName = string.Empty;
            string token = string.Empty;
            string secret = string.Empty;
            int count = 0;
            try
            {
                // The indexer throws when _screenname is absent, while the token and secret fall
                // back to empty strings.
                screenName = datasource.DataSourceParams["_screenname"];
                token = datasource.GetSafeStringParam("_Token", string.Empty);
                secret = datasource.GetSafeStringParam("_TokenSecret", string.Empty);
                count = datasource.DisplayMax;
                cacheKey = FeedCache.CreateCacheKey(screenName);
                statuses = FeedCache.Get(cacheKey) as TwitterStatus[];
            }
            catch (Exception ex)
            {
                UlsLogger.WriteUlsLog("GetTwitterFeeds Init: " + ex.ToString());
                // Rethrowing with throw ex resets the stack trace to this line; the full trace is
                // kept only in the log entry above.
                throw ex;
            }

            if (statuses == null)
            {
                lock (FeedCache.GetLock(cacheKey))
                {
                    // Second check after taking the lock: another thread may have filled the entry
                    // while this one waited.
                    statuses = FeedCache.Get(cacheKey) as TwitterStatus[];
                    if (statuses == null)
                    {
                        // check rate limit, 
                        // 1. if limit is reached - group should be hidden at all
                        // 2. otherwise we calc time span to spend all hits told by limit status
                        // and use this for caching
                        TwitterRateLimitStatus limit = null;
                        // Fallback lifetime used when the rate-limit lookup fails or yields a
                        // non-positive span.
                        int expSeconds = 5;
                        try
                        {
                            limit = GetRateLimit(token, secret);
                            // A null return reaches GetFeeds, which adds nothing for this source,
                            // so the group does not appear at all until the limit resets.
                            if (limit.RemainingHits == 0)
                                return null;
                            // Spreads the remaining calls over the time until reset, using only a
                            // fifth of them. For example, 600 seconds to reset with 50 hits left
                            // gives 600 / (50 × 0.2) = 60 seconds; with 1 hit left it gives 600 /
                            // 0.2 = 3000 seconds.
                            expSeconds = (int)((limit.ResetTime - DateTime.Now.ToUniversalTime()).TotalSeconds / (limit.RemainingHits * 0.2));
                            if (expSeconds <= 0)
                                expSeconds = 5;
                        }
                        catch (Exception ex2)
                        {
                            UlsLogger.WriteUlsLog("GetRateLimit: " + ex2.ToString());
                        }
                        try
                        {
                            // Runs even if the rate-limit lookup threw, with the 5-second
                            // lifetime.
                            statuses = GetTwitterFeedsInternal(count, screenName, token, secret);
                            if (statuses != null)
                            {
                                // Matches http, https or ftp URLs in the tweet text so each can be
                                // wrapped in an anchor.
                                string pattern = @"(http|ftp|https):\/\/[\w\-_]+(\.[\w\-_]+)+([\w\-\.,@?^=%&amp;:/~\+#]*[\w\-\@?^=%&amp;/~\+#])?";
                                for (int i = 0; i < statuses.Length; i++)
                                {
                                    string s1 = statuses[i].Text;
                                    // The anchors are added before caching, so cached statuses
                                    // already carry the markup and a cache hit must not wrap them
                                    // again.
                                    statuses[i].Text = Regex.Replace(s1, pattern,
                                        match=> String.Format(@"<a href=""{0}"" target=""_blank"">{0}</a>",match.Groups[0].Value));
                                }
                                {
                                    TimeSpan ts = new TimeSpan(0, 0, expSeconds);
                                    // Only a non-null result is cached; a null fetch leaves the
                                    // key empty, and the next request tries again.
                                    FeedCache.Insert(cacheKey, statuses, ts);
                                }
                            }
                        }
                        catch (Exception ex2)
                        {
                            UlsLogger.WriteUlsLog("Regular expression: " + ex2.ToString());
                            throw ex2;
                        }
                    }
                }
            }

            // Cache hits and fresh fetches both end here, rendered with the twitter stylesheet
            // unless the source supplies its own _xslt.
            return ConvertTweetsToFeedData(config, datasource, statuses, "/_layouts/Prirador.SocialAggregator/twitter.xslt");
        }

        /// <summary>
        /// Fetches up to count tweets with the given access token. If the configured screen name is
        /// the authenticated user's own, the home timeline is read; otherwise that user's timeline
        /// is read without retweets. A null profile yields null, and a null timeline throws with
        /// the service's error message.
        /// </summary>
        private static TwitterStatus[] GetTwitterFeedsInternal(int count, string screenName, string token, string secret)
        {
            try
            {
                TwitterService twitter = new TwitterService("YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET");
                twitter.AuthenticateWith(token, secret);
                IEnumerable<TwitterStatus> items = null;
                TwitterUser user = twitter.GetUserProfile(new GetUserProfileOptions { SkipStatus = true, IncludeEntities = false });
                if (user == null)
                    return null;
                if (!string.IsNullOrEmpty(screenName) && screenName.Equals(twitter.GetUserProfile(new GetUserProfileOptions { SkipStatus = true, IncludeEntities = false }).ScreenName))
                    items = twitter.ListTweetsOnHomeTimeline(new ListTweetsOnHomeTimelineOptions{ Count = count });
                else
                    items = twitter.ListTweetsOnUserTimeline(new ListTweetsOnUserTimelineOptions { ScreenName = screenName, 
                                    Count = count, IncludeRts = false, ContributorDetails=false, TrimUser=false });
                if (items == null)
                    throw new Exception(twitter.Response.Error.Message);
                return items.ToArray();
            }
            catch (Exception e)
            {
                UlsLogger.WriteUlsLog("GetTwitterFeedsInternal: " + e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Posts text as a tweet. The service returns null on failure, and that becomes an
        /// exception carrying its error message, which CreateFeedItem reports.
        /// </summary>
        private static TwitterStatus SendStatus(string text, string token, string secret)
        {
            TwitterService twitter = new TwitterService("YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET");
            twitter.AuthenticateWith(token, secret);
            TwitterStatus status = twitter.SendTweet(new SendTweetOptions { Status = text });
            if (status == null)
                throw new Exception(twitter.Response.Error.Message);
            return status;
        }

        /// <summary>
        /// Deletes the status with the given numeric id and returns the deleted status, or throws
        /// with the service's error message when it returns null.
        /// </summary>
        private static TwitterStatus RemoveStatus(string id, string token, string secret)
        {
            TwitterService twitter = new TwitterService("YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET");
            twitter.AuthenticateWith(token, secret);
            TwitterStatus status = twitter.DeleteTweet(new DeleteTweetOptions() { Id = long.Parse(id)});
            if (status == null)
                throw new Exception(twitter.Response.Error.Message);
            return status;
        }

        /// <summary>
        /// Renders each tweet separately. The tweet is serialized next to the merged client and
        /// source configuration inside a MyFeed root and transformed with the author's screen name
        /// as displaySourceName. A null or empty tweet set gives an empty array.
        /// </summary>
        private static FeedItem[] ConvertTweetsToFeedData(FeedConfig configuration, FeedDataSource datasource, IEnumerable<TwitterStatus> tweets, string xslPath)
        {
            try
            {
                string xslFile = HttpContext.Current.Server.MapPath(xslPath);
                // A non-empty _xslt parameter holds the stylesheet text itself and replaces the
                // file at xslPath.
                string xslSource = datasource.GetSafeStringParam("_xslt", string.Empty);
                XslCompiledTransform xslt = new XslCompiledTransform();
                if (string.IsNullOrEmpty(xslSource))
                    xslt.Load(xslFile);
                else
                    xslt.Load(new XmlTextReader(new StringReader(xslSource)));

                List<FeedItem> result = new List<FeedItem>();

                // Serialized once because the configuration is the same for every tweet of this
                // source.
                var feedConfig = Serialize(CloneFeedConfig(configuration, datasource));
                if (tweets != null && tweets.Any())
                {
                    foreach (TwitterStatus status in tweets)
                    {
                        string tweetSerialized = Serialize(status);

                        string xml = String.Format("<MyFeed>{0}{1}</MyFeed>", feedConfig, tweetSerialized);
                        XsltArgumentList arg = new XsltArgumentList();
                        arg.AddParam("displaySourceName", "", status.Author.ScreenName);
                        string p = Transform2(xml, arg, xslt);
                        FeedItem item = new FeedItem();
                        item.Html = p;
                        item.Id = status.Id.ToString();
                        // Stored as UTC so tweets and RSS items sort on the same scale in
                        // GetFeeds.
                        item.LastUpdated = status.CreatedDate.ToUniversalTime();
                        result.Add(item);
                    }
                }
                return result.ToArray();
            }
            catch (Exception ex)
            {
                UlsLogger.WriteUlsLog("ConvertTweets: " + ex.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// Reads the caller's current rate-limit status. A search is issued only so that its
        /// response carries the rate-limit data; the results are discarded. Without a token the
        /// call is unauthenticated, so the status returned applies to unauthenticated use.
        /// </summary>
        private static TwitterRateLimitStatus GetRateLimit(string token, string secret)
        {
            TwitterClientInfo clientInfo = new TwitterClientInfo();
            clientInfo.ConsumerKey = "YOUR_TWITTER_CONSUMER_KEY";
            clientInfo.ConsumerSecret =
          "YOUR_TWITTER_CONSUMER_SECRET";
            TwitterService twitter = new TwitterService(clientInfo);
            if (!string.IsNullOrEmpty(token))
            {
                twitter.AuthenticateWith(token, secret);
            }
            twitter.Search(new SearchOptions { Q = "abcd", Count = 100 });
            return twitter.Response.RateLimitStatus;
        }

        public static OAuthToken TwitterAuthorize(string consumerKey, string consumerSecret, string userName, string password)
        {
            return null;
        }

        /// <summary>
        /// Final step of the OAuth exchange: trades the request token obtained through
        /// TwitterGetAuthorizationUrl, plus the verifier the user received, for an access token.
        /// Returns null if the service returns no token and reports no error.
        /// </summary>
        public static OAuthAccessToken GetAccessToken(string requestToken, string verifier)
        {
            OAuthRequestToken token = new OAuthRequestToken { Token = requestToken };

            TwitterService twitter =
                new TwitterService("YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET");

            // Step 3: Exchange the Request Token for an Access Token.
            // This is the final step in OAuth, where we exchange the 
            // Request Token for an Access Token.
            OAuthAccessToken access = twitter.GetAccessToken(token, verifier);
            if (access == null)
            {
                TwitterError error = twitter.Response.Error;
                if( error != null ) 
                    throw new Exception(error.Message);
            }
            return access;
        }

        /// <summary>
        /// First step of the OAuth exchange: obtains a request token, hands its value back through
        /// the ref parameter and returns the URL where the user authorizes it. The caller must keep
        /// the token and pass it to GetAccessToken together with the verifier.
        /// </summary>
        public static string TwitterGetAuthorizationUrl(string consumerKey, string consumerSecret, ref string token) 
        { 
            TwitterService twitter = new TwitterService("YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET"); 
            OAuthRequestToken requestToken = twitter.GetRequestToken(); 
 
            // Step 2: Redirect the user to the URL specified in the  
            // result returned from GetRequestToken(). 
            Uri uri = twitter.GetAuthorizationUri(requestToken); 
            token = requestToken.Token; 
            return uri.AbsoluteUri; 
            
        }

        /// <summary>
        /// Obtains a request token with the given consumer credentials and throws with the
        /// service's message when none comes back and an error is reported.
        /// </summary>
        private static OAuthRequestToken GetToken(string consumerKey, string consumerSecret)
        {
            TwitterService twitter = new TwitterService(consumerKey, consumerSecret);
            OAuthRequestToken token = twitter.GetRequestToken();
            if (token == null)
            {
                TwitterError error = twitter.Response.Error;
                if (error != null) 
                    throw new Exception(error.Message);
            }
            return token;
        }

        

        /// <summary>
        /// Returns rendered items for one RSS or Atom source. The feed is cached for one minute
        /// under a key built from its URL, and a miss is handled with the same check, lock and
        /// recheck pattern as the Twitter path. All post-processing happens before insertion, so
        /// cached feeds are already cleaned or rewritten and truncated.
        /// </summary>
        private static FeedItem[] GetRSS(FeedConfig configuration, FeedDataSource datasource, DateTime lastUpdated)
        {
            {
                string sourceUrl = datasource.DataSourceParams["_url"];
                int max = datasource.DisplayMax;
                // The _auth value picks the credential mode in GetRssElevated; when absent, the
                // string "false" falls through to its anonymous default branch.
                string http_auth = datasource.GetSafeStringParam("_auth", "false");
                string cacheKey = FeedCache.CreateCacheKey(sourceUrl);
                SyndicationFeed feed = FeedCache.Get(cacheKey) as SyndicationFeed;
                if (feed == null)
                {
                    lock (FeedCache.GetLock(cacheKey))
                    {
                        feed = FeedCache.Get(cacheKey) as SyndicationFeed;
                        if (feed == null)
                        {
                            string DataSourceAuth;
                            // TryGetValue leaves these null when absent; they are used only by the
                            // Custom credential mode.
                            datasource.DataSourceParams.TryGetValue("UserName", out DataSourceAuth);
                            string DataSourcePass;
                            datasource.DataSourceParams.TryGetValue("UserPass", out DataSourcePass);
                            string DataSourceDomain;
                            datasource.DataSourceParams.TryGetValue("UserDomain", out DataSourceDomain);

                                feed = GetRssElevated(http_auth, lastUpdated, sourceUrl, max, DataSourceAuth, DataSourcePass, DataSourceDomain);

                                // The indexer throws if DisplayMode is missing, which GetFeeds
                                // turns into an error row. Plain text strips markup; any other
                                // mode keeps it and makes image and link URLs absolute against the
                                // feed URL.
                                if (datasource.DataSourceParams["DisplayMode"]== "Plain text")
                                    CleanupHtml(feed);
                                else
                                    AbsoulteUrl(feed, datasource.DataSourceParams["_url"]);

                                string MessageLengthMax;
                                // Truncation is optional. A missing, unparsable or non-positive
                                // MessageLengthMax leaves summaries whole.
                                if (datasource.DataSourceParams.TryGetValue("MessageLengthMax", out MessageLengthMax))
                                {
                                    int msgLenMax = 0;
                                    if (int.TryParse(MessageLengthMax, out msgLenMax))
                                    {
                                        if (msgLenMax > 0)
                                        {
                                            CutFeedSummary(feed, msgLenMax);
                                        }
                                    }
                                }

                                FeedCache.Insert(cacheKey, feed, new TimeSpan(0, 1, 0));
                            
                        }
                    }
                }
                string config = Serialize(CloneFeedConfig(configuration, datasource));

                // Every item of the cached feed is rendered on each call; only the download and
                // post-processing are cached.
                FeedItem[] res = ReadSyndicationFeed(config, datasource, feed, "/_layouts/Prirador.SocialAggregator/atom.xslt");
                return res;
            }
        }

        /// <summary>
        /// Cut Syndication feed, max number of displayed characters is "maxLength"
        /// </summary>
        /// <param name="feed">Syndication feed</param>
        /// <param name="maxLength"></param>
        private static void CutFeedSummary(SyndicationFeed feed, int maxLength)
        {
            for (int i = 0; i < feed.Items.ToArray().Length; i++)
            {
                if (feed.Items.ToArray()[i].Summary == null)
                    continue;
                string summary = feed.Items.ToArray()[i].Summary.Text;
                summary = CutOfText(summary, maxLength, "...");
                TextSyndicationContent textContent = new TextSyndicationContent(summary);
                feed.Items.ToArray()[i].Summary = textContent;
            }
        }

        /// <summary>
        /// Cut of text if it does not fit to max length
        /// if we need to cut of the text, last symbols will be "..."
        /// </summary>
        /// <param name="text">Text</param>
        /// <param name="length">Max length of string</param>
        /// <param name="appendix">
        /// This parameter is needed to indicate cut off, we can send (...) to it.
        /// Pay attention, appendix will be inserted in the position before last openable tag 
        /// </param>
        /// <returns>text with closed tags up to *length* characters</returns>
        private static string CutOfText(string text, int length, string appendix)
        {
            // A text shorter than the limit is returned unchanged; a text of exactly the limit
            // goes on to be measured.
            if (text.Length < length)
                return text;

            // remove comments
            text = Regex.Replace(text, @"<!--.*?-->", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
            // Matches opening, closing and self-closing tags whose names start with a letter,
            // capturing the name for the open-tag stack.
            string regex_pattern = @"</?(?<TagName>([A-Z][A-Z0-9]*))[^>]*/?>";
            MatchCollection matchCollection = Regex.Matches(text, regex_pattern,
                 RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

            if (matchCollection.Count > 0)
            {
                int NoHtmlLenght = 0;
                int SubstrFrom = 0;
                Stack tagsStack = new Stack();
                foreach (Match match in matchCollection)
                {
                    string tagname = match.Groups["TagName"].Value;
                    // Visible characters so far plus the text run before this tag; if that passes
                    // the limit, the cut falls inside this run.
                    if (NoHtmlLenght + (match.Index - SubstrFrom) > length)
                    {
                        // Moves the cut forward by the characters still allowed. In the example,
                        // SubstrFrom is 3 after "<b>", and 8 − 0 more gives 11, cutting after
                        // "Hello wo".
                        SubstrFrom += length - NoHtmlLenght;
                        //pay attention that we need to create a string based on start of tags;
                        //but with length NoHtmlLenght(html has no sense because there will be <a/>
                        //without close tag. we need to move start of tags to and of the string aka max number of roww on started page in hardcore way
                        StringBuilder result = new StringBuilder(SubstrFrom + 128);
                        result.Append(text.Substring(0, SubstrFrom));
                        if(appendix != null)
                            result.Append(appendix);

                        while (tagsStack.Count > 0)
                        {
                            string uncloseTag = (string)tagsStack.Pop();
                            result.AppendFormat("</{0}>", uncloseTag);
                        }
                        return result.ToString();
                    }
                    else if (match.Value.StartsWith("</"))
                    {
                        // A closing tag pops entries until its matching name (compared
                        // case-insensitively), which also discards unclosed inner tags such as a
                        // lone <p>.
                        while (tagsStack.Count > 0)
                        {
                            string tagItem = (string)tagsStack.Pop();
                            if (string.Compare(tagItem, tagname, true) == 0)
                                break;
                        }
                    }
                    NoHtmlLenght += match.Index - SubstrFrom;
                    // Self-closing, closing, BR and HR tags are not pushed, since they never need
                    // a closing tag appended.
                    if (!match.Value.EndsWith("/>") && !match.Value.StartsWith("</")
                        && string.Compare(tagname, "BR", true) != 0
                        && string.Compare(tagname, "HR", true) != 0)
                        tagsStack.Push(tagname);

                    SubstrFrom = match.Index + match.Length;
                }

                // Every tag fitted. Text after the last tag is never measured, so in that case the
                // whole text is returned.
                return text;
            }
            else
            {
                // Without tags, the text is cut at length characters and the appendix is always
                // added, even when nothing was removed.
                string s = text.Substring(0, Math.Min(text.Length, length));
                return s + appendix;
            }
        }  
        
        /// <summary>
        /// Rewrites relative image src and anchor href values in every summary to absolute URLs
        /// based on the feed URL. Items without a summary are skipped. Images are matched only in
        /// self-closing form ending in "/&gt;".
        /// </summary>
        private static void AbsoulteUrl(SyndicationFeed feed, string baseurl)
        {
            string imgPattern = @"<img[^>]*?src\=[\x27\x22](?<Url>[^\x27\x22]*)[\x27\x22][^>]*?/>";
            string ancorPattern = @"<a[^>]*?href\=[\x27\x22](?<Url>[^\x27\x22]*)[\x27\x22][^>]*?>";
            for (int i = 0; i < feed.Items.ToArray().Length; i++)
            {
                if (feed.Items.ToArray()[i].Summary == null)
                    continue;
                string summary = feed.Items.ToArray()[i].Summary.Text;
                // compose absolute path urls for the image src
                summary = ComposeAbsolute(summary, imgPattern, baseurl);
                // compose absolute path urls for the link src
                summary = ComposeAbsolute(summary, ancorPattern, baseurl );
                                TextSyndicationContent textContent = new TextSyndicationContent(summary);
                feed.Items.ToArray()[i].Summary = textContent;
            }
        }

        /// <summary>
        /// Replaces the captured Url in each match with an absolute form. A value that already
        /// parses as absolute is rewritten as Uri.ToString gives it; otherwise it is resolved
        /// against baseurl, so a root-relative path takes the feed's scheme and host. Any failure,
        /// such as an unparsable base, leaves the match unchanged.
        /// </summary>
        private static string ComposeAbsolute(string text, string pattern, string baseurl)
        {
            string tryText = Regex.Replace(text, pattern, delegate(Match match)
            {
                string link = match.Groups["Url"].Value;
                try
                {
                    Uri link_uri;
                    Uri.TryCreate(link, UriKind.Absolute, out link_uri);
                    if (link_uri == null)
                    {
                        link_uri = new Uri(new Uri(baseurl), link);
                    }
                    // Replace works on the match text only and swaps every occurrence of the link
                    // inside that tag.
                    return match.Value.Replace(link, link_uri.ToString());
                }
                catch (Exception)
                {
                    return match.Value;
                }
            });
            return tryText;
        }

        /// <summary>
        /// Downloads and parses the feed with credentials chosen by http_auth. "Default" uses the
        /// current identity, "Elevated" uses the identity under SharePoint's elevated privileges,
        /// "Custom" uses the stored user name, password and domain, and any other value sends no
        /// credentials. lastUpdated is accepted but does not affect the request.
        /// </summary>
        private static SyndicationFeed GetRssElevated(string http_auth, DateTime lastUpdated, string sourceUrl, int max, string DataSourceAuth, string DataSourcePass, string DataSourceDomain)
        {
            {
                SyndicationFeed feed = null;
                SPSecurity.CodeToRunElevated toRun = null;
                switch (http_auth)
                {
                    case "Default":
                        {
                            WebClient wc = new WebClient();
                            wc.UseDefaultCredentials = true;
                            wc.Credentials = CredentialCache.DefaultCredentials;
                            feed = ProcessContent(wc, sourceUrl, max);
                        }
                        break;
                    case "Elevated":
                        {
                            WebClient wc = new WebClient();
                            // Both the credential assignment and the download run inside the
                            // delegate, so the request happens while privileges are elevated; the
                            // result reaches the caller through the captured feed variable.
                            toRun = new SPSecurity.CodeToRunElevated(delegate()
                            {
                                wc.Credentials = CredentialCache.DefaultCredentials;
                                feed = ProcessContent(wc, sourceUrl, max);
                            });
                            SPSecurity.RunWithElevatedPrivileges(toRun);
                        }
                        break;
                    case "Custom":
                        {
                            WebClient wc = new WebClient();
                            wc.UseDefaultCredentials = false;
                            wc.Credentials = new NetworkCredential(DataSourceAuth, DataSourcePass, DataSourceDomain);
                            feed = ProcessContent(wc, sourceUrl, max);
                        }
                        break;
                    default:
                    {
                            WebClient wc = new WebClient();
                        feed = ProcessContent(wc, sourceUrl, max);
                    }
                        break;
                }
                return feed;
            }
        }

        /// <summary>
        /// Fetches url and parses it as Atom 1.0 or RSS 2.0, keeping at most max items. Facebook
        /// URLs bypass the WebClient and its credentials and are requested directly with a browser
        /// user agent and the Facebook-specific reader. The stream is closed in finally even when
        /// parsing throws.
        /// </summary>
        private static SyndicationFeed ProcessContent(WebClient client, string url, int max)
        {
            Stream stream = null;
            try
            {
                bool bFacebook = false;
                if (url.ToLower().Contains("facebook.com"))
                {
                    HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                    request.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)";
                    stream = request.GetResponse().GetResponseStream();
                    bFacebook = true;
                }
                else
                {
                    stream = client.OpenRead(url);
                }
                using (XmlTextReader reader = GetReader(stream, bFacebook))
                {
                    SyndicationFeedFormatter formatter = null;

                    Atom10FeedFormatter atomTagetFormatter = new Atom10FeedFormatter();
                    Rss20FeedFormatter rssTagetFormatter = new Rss20FeedFormatter();
                    // A fresh reader is positioned on the root element so that CanRead can inspect
                    // its name.
                    if (reader.ReadState == System.Xml.ReadState.Initial)
                    {
                        reader.MoveToContent();
                    }
                    if (atomTagetFormatter.CanRead(reader))
                    {
                        formatter = atomTagetFormatter;
                    }
                    // Checked second, so RSS wins if both formatters claim the document.
                    if (rssTagetFormatter.CanRead(reader))
                    {
                        formatter = rssTagetFormatter;
                    }
                    if (formatter == null)
                    {
                        // Neither format matched; the exception propagates to GetFeeds, which
                        // shows it as this source's error row.
                        throw new NullReferenceException("formatter");
                    }
                    formatter.ReadFrom(reader);
                    SyndicationFeed feed = formatter.Feed;
                    // Take is lazy, but the formatter has already loaded all items, so closing the
                    // stream afterwards does not affect them.
                    feed.Items = feed.Items.Take(max);
                    return feed;
                }

            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Chooses the reader that adapts the document for the formatter. Setting XmlResolver to
        /// null stops the reader from fetching external DTDs or entities referenced by the feed.
        /// </summary>
        private static XmlTextReader GetReader(Stream s, bool isFacebookFeed)
        {
            XmlTextReader res = null;
            if (isFacebookFeed)
            {
                res = new FaceBookReader(s);
            }
            else // All rss/atom feeds
            {
                res = new SyndicationFeedXmlReader(s);
            }
            res.XmlResolver = null;
            return res;
        }

        /// <summary>
        /// Reader for Facebook feeds: after the closing channel tag is consumed, it skips every
        /// sibling element that follows, so the formatter sees only the channel.
        /// </summary>
        public class FaceBookReader : XmlTextReader
        {
            public FaceBookReader(Stream s):base(s)
            {
            }
            public FaceBookReader(string path)
                : base(path)
            {
            }

            public override void ReadEndElement() 
            {
                string localName = LocalName.ToLower();
                base.ReadEndElement();

                if (localName == "channel")
                {
                    while (IsStartElement()) 
                    {
                        Skip();
                    }
                }
            }
        }

        /// <summary>
        /// Reader that checks feed date strings as the syndication formatters read them. It records
        /// whether the element being probed is a known date element, then test-parses the text with
        /// the framework's own date parser. Text that parser rejects is replaced by the current UTC
        /// time, so one bad date does not fail the whole feed.
        /// </summary>
        public class SyndicationFeedXmlReader : XmlTextReader
        {
            /// <summary>
            /// RSS date element names, parsed with the RSS formatter's rules.
            /// </summary>
            private readonly string[] dtNames = new[] { "pubDate" };
            /// <summary>
            /// Names parsed with the Atom formatter's rules, including lastBuildDate.
            /// </summary>
            private readonly string[] atomDtNames = new[] { "updated", "published", "lastBuildDate" };
            /// <summary>
            /// Set by the most recent IsStartElement call and read by the next ReadString, so the
            /// flags always describe the last element name probed.
            /// </summary>
            private bool dtRss = false;
            private bool dtAtom = false;

            public SyndicationFeedXmlReader(Stream s)
                : base(s)
            {
            }

            public override bool IsStartElement(string localname, string ns)
            {
                // Reset on each probe so a flag from an earlier date element does not apply to a
                // later non-date one.
                dtRss = false;
                dtAtom = false;
                if (dtNames.Contains(localname))
                {
                    dtRss = true;
                }
                if (atomDtNames.Contains(localname))
                {
                    dtAtom = true;
                }
                return base.IsStartElement(localname, ns);
            }

            public override string ReadString()
            {
                string str = base.ReadString();
                try
                {
                    if (dtRss)
                    {
                        // The RSS parser is a private static method, so it is invoked with a null
                        // target; its result is discarded and only a thrown exception matters.
                        var method = typeof(Rss20FeedFormatter).GetMethod("DateFromString",
                            BindingFlags.NonPublic | BindingFlags.Static);
                        method.Invoke(null, new object[] { str, this });
                    }
                    if (dtAtom)
                    {
                        // The Atom parser is an instance method, so a throwaway formatter serves
                        // as the target.
                        var method = typeof(Atom10FeedFormatter).GetMethod("DateFromString",
                            BindingFlags.NonPublic | BindingFlags.Instance);
                        method.Invoke(new Atom10FeedFormatter(), new object[] { str, this });
                    }
                    return str;
                }
                catch (TargetInvocationException)
                {
                    DateTimeFormatInfo dfi = CultureInfo.CurrentCulture.DateTimeFormat;
                    return DateTimeOffset.UtcNow.ToString(dfi.RFC1123Pattern);
                }
            }
        }

        /// <summary>
        /// Replaces each non-null summary with its tag-free text from RemoveHtml, using the same
        /// in-place pattern as CutFeedSummary.
        /// </summary>
        private static void CleanupHtml(SyndicationFeed feed)
        {
            for(int i=0; i < feed.Items.ToArray().Length; i++ )
            {
                if (feed.Items.ToArray()[i].Summary == null)
                    continue;
                string summary = feed.Items.ToArray()[i].Summary.Text;
                summary = RemoveHtml(summary);
                TextSyndicationContent textContent = new TextSyndicationContent(summary);
                feed.Items.ToArray()[i].Summary = textContent;
            }
        }

        /// <summary>
        /// Turns HTML into plain text. It keeps only the body content when a body element exists,
        /// drops scripts and comments, turns BR into CRLF, replaces every other tag with a space
        /// and finally decodes entities. For example, "&lt;p&gt;a&lt;br/&gt;b&lt;/p&gt;" becomes "
        /// a\r\nb ".
        /// </summary>
        private static string RemoveHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;

            // strip off the <html><body> tags if they exist
            string result = string.Empty;
            Match m = Regex.Match(html, @"<body[^>]*>(?<HtmlBody>[\s\S]*?)</body>",
                RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
            if (m.Success && m.Groups["HtmlBody"].Value != null)
            {
                result = m.Groups["HtmlBody"].Value;
            }
            else
            {
                result = html;
            }



            // remove scripts
            result = Regex.Replace(result, @"<script[^>]*>[\s\S]*?</script>", string.Empty,
                RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

            // remove HTML comments
            result = Regex.Replace(result, @"<!--.*?-->", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

            // HTML formatting and linebreaks
            result = Regex.Replace(result, @"<BR[^>]*/?>", "\r\n",
                        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

            result = Regex.Replace(result, @"</?(?<TagName>([A-Z][A-Z0-9]*))[^>]*/?>", " ",
                 RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);


            // decode any encoded HTML brackets 
            result = HttpUtility.HtmlDecode(result);
            return result;
        }

        /// <summary>
        /// Renders each feed item separately. A clone of the feed without items keeps the
        /// feed-level metadata, each item in turn becomes its only item, and the clone is saved as
        /// Atom 1.0, so every item reaches the stylesheet as a complete Atom document next to the
        /// configuration. The data source name is passed as displaySourceName.
        /// </summary>
        private static FeedItem[] ReadSyndicationFeed(string clientServerConfiguration, FeedDataSource datasource, SyndicationFeed feed, string xslPath)
        {
            string xslFile = HttpContext.Current.Server.MapPath(xslPath);
            // more then one rows - we should compose new syndicationfeed basen on 
            // clone without items and adding watever we want
            SyndicationFeed f = feed.Clone(false);
            XslCompiledTransform xslt = new XslCompiledTransform();

            string datasourceNodeInsert = datasource.GetSafeStringParam("_xslt", string.Empty);
            string DataSourceName = datasource.Name;

            XsltArgumentList arg = new XsltArgumentList();
            arg.AddParam("displaySourceName", "", DataSourceName);

            if (string.IsNullOrEmpty(datasourceNodeInsert))
                xslt.Load(xslFile);
            else
                xslt.Load(new XmlTextReader(new StringReader(datasourceNodeInsert)));

            List<FeedItem> res = new List<FeedItem>();
            foreach (SyndicationItem item in feed.Items)
            {
                StringWriter stringWriter = new StringWriter();
                XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
                List<SyndicationItem> list = new List<SyndicationItem>();
                list.Add(item);
                // An unset LastUpdatedTime holds the minimum date, year 1; it is filled from
                // PublishDate before saving so that the Atom output has a real updated value. This
                // changes the cached item as well.
                if (item.LastUpdatedTime.Year < 1900)
                    item.LastUpdatedTime = item.PublishDate;
                f.Items = list.ToArray();
                f.SaveAsAtom10(xmlWriter);
                string xml = String.Format("<MyFeed>{0}{1}</MyFeed>", clientServerConfiguration, stringWriter.ToString());
                string p = Transform2(xml, arg, xslt);
                FeedItem itemHtml = new FeedItem();
                itemHtml.Html = p;
                itemHtml.Id = item.Id;
                // Prefers PublishDate and falls back to LastUpdatedTime when PublishDate is unset;
                // converted to UTC for sorting in GetFeeds.
                itemHtml.LastUpdated = (item.PublishDate.Year < 1900 ? item.LastUpdatedTime : item.PublishDate).UtcDateTime;
                res.Add(itemHtml);

            }
            return res.ToArray();
        }

        /// <summary>
        /// Builds the configuration handed to the stylesheet: the client id, the client's
        /// parameters, then every data source parameter, then DataSource_ID. The original is never
        /// modified. Parameter objects are shared and not copied, and a name can appear twice if
        /// both the client and the source define it.
        /// </summary>
        private static FeedConfig CloneFeedConfig(FeedConfig origin, FeedDataSource source)
        {
            FeedConfig result = new FeedConfig();
            result.ClientId = origin.ClientId;
            foreach (FeedConfigParam item in origin.Params)
                result.Params.Add(item);

            foreach (string param in source.DataSourceParams.Keys)
            {
                result.Params.Add(new FeedConfigParam(param, source.DataSourceParams[param]));
            }
            result.Params.Add(new FeedConfigParam("DataSource_ID", source.ID.ToString()));

            return result;
        }

        /// <summary>
        /// Builds one rendered row that reports a source's exception through the Atom stylesheet,
        /// or through the source's own _xslt if set. The row has an empty-GUID id and the local
        /// current time, and it is transformed without the displaySourceName argument.
        /// </summary>
        private static FeedItem WriteErrorRow(FeedDataSource datasource, FeedConfig clientConfiguration, Exception ex)
        {
            FeedItem feedItem = null;
            XslCompiledTransform xslt = new XslCompiledTransform();
            string source = datasource.GetSafeStringParam("_xslt", string.Empty);
            // XSL
            string xslFilePath = HttpContext.Current.Server.MapPath("/_layouts/Prirador.SocialAggregator/atom.xslt");
            if (string.IsNullOrEmpty(source))
                xslt.Load(xslFilePath);
            else
                xslt.Load(new XmlTextReader(new StringReader(source)));

            feedItem = new FeedItem();
            feedItem.Author = "Prirador Social Aggregator";
            feedItem.LastUpdated = DateTime.Now;
            feedItem.Id = Guid.Empty.ToString();
            // Line breaks in the exception text become br tags so that the stack trace shows as
            // separate lines.
            string summary = string.Format("{0} Error<br/><br/>Message: {1}",datasource.Name ,ex.ToString().Replace(Environment.NewLine, "<br/>"));
            // HtmlEncode keeps the message from breaking the XML; once parsed, the summary's text
            // is HTML markup, a red span around the message.
            string error = string.Format(@"
<feed xmlns=""http://www.w3.org/2005/Atom"">
  <entry>
    <title type=""text"">Prirador Social Aggregator</title>
    <summary type=""text"">
        &lt;span style=""color:red;""&gt;{0}&lt;/span&gt;
    </summary>
    <updated>" + DateTime.UtcNow.ToString("s") + @"Z</updated>
  </entry>
</feed>"
    , HttpUtility.HtmlEncode(summary));

            string clientConfig = Serialize(CloneFeedConfig(clientConfiguration, datasource));

            string sdata = string.Format("<MyFeed>{0}{1}</MyFeed>", clientConfig, error);
            string p = Transform(sdata, xslt);
            feedItem.Html = p;
            return feedItem;
        }

        /// <summary>
        /// Serializes an object to an XML fragment with no declaration, so it can be embedded in a
        /// MyFeed wrapper. The extra types let XmlSerializer handle the entity types found on
        /// tweets. If serialization throws, the object is treated as a tweet: its own and its
        /// retweet's text fields are re-encoded through UTF-8 and serialization is tried again.
        /// </summary>
        public static string Serialize(object o)
        {
            string result;

            try
            {
                StringBuilder sb = new StringBuilder();
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.OmitXmlDeclaration = true;
                XmlWriter writer = XmlWriter.Create(sb, settings);

                XmlSerializer xs = new XmlSerializer(o.GetType(), new Type[] { typeof(TwitterMention), typeof(TwitterHashTag), typeof(TwitterUrl), typeof(TwitterMedia) });
                xs.Serialize(writer, o);
                result = sb.ToString();
            }
            catch (Exception)
            {
                //ugly hack, utf-8 unfriendly chars could smehow get to the status, lets try to restore everything in utf-8
                TwitterStatus status = o as TwitterStatus;
                status.Text = Encode(status.Text);
                status.TextAsHtml = Encode(status.TextAsHtml);
                status.TextDecoded = Encode(status.TextDecoded);
                status.RetweetedStatus.Text = Encode(status.RetweetedStatus.Text);
                status.RetweetedStatus.TextAsHtml = Encode(status.RetweetedStatus.TextAsHtml);
                status.RetweetedStatus.TextDecoded = Encode(status.RetweetedStatus.TextDecoded);
                result = Serialize(status);
            }

            return result;
        }

        /// <summary>
        /// A round trip through UTF-8 keeps ordinary text unchanged but turns any lone surrogate
        /// into the Unicode replacement character, which the serializer can write.
        /// </summary>
        private static string Encode(string text)
        {
            byte[] utfStr = Encoding.UTF8.GetBytes(text);
            return Encoding.UTF8.GetString(utfStr);
        }

        /// <summary>
        /// Loads a named stylesheet from the same layouts folder used elsewhere; for example,
        /// "atom" maps to atom.xslt there.
        /// </summary>
        public static XslCompiledTransform LoadXsl(string name)
        {
            string xslPath = HttpContext.Current.Server.MapPath(string.Format("/_layouts/Prirador.SocialAggregator/{0}.xslt", name));
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(xslPath);
            return xslt;
        }

        /// <summary>
        /// Parses xml into an XPathDocument, applies the transform without parameters and returns
        /// the written output as a string. Any parse or transform error is rethrown with its stack
        /// intact.
        /// </summary>
        public static string Transform(string xml, XslCompiledTransform transform)
        {
            XPathDocument xPathDocument = new XPathDocument(new StringReader(xml));
            StringWriter strWritter = new StringWriter();
            HtmlTextWriter htmlWriter = new HtmlTextWriter(strWritter);
            try
            {
                transform.Transform(xPathDocument, null, htmlWriter);
            }
            catch (Exception)
            {
                throw;
            }
            return strWritter.ToString();
        }

        /// <summary>
        /// Same as Transform, but passes the argument list, which supplies displaySourceName to the
        /// stylesheet.
        /// </summary>
        public static string Transform2(string xml, XsltArgumentList argumentList, XslCompiledTransform transform)
        {
            XPathDocument xPathDocument = new XPathDocument(new StringReader(xml));
            StringWriter strWritter = new StringWriter();
            HtmlTextWriter htmlWriter = new HtmlTextWriter(strWritter);
            try
            {
                transform.Transform(xPathDocument, argumentList, htmlWriter);
            }
            catch (Exception)
            {
                throw;
            }
            return strWritter.ToString();
        }

        /// <summary>
        /// Accepts a server certificate only when the chain and name checks report no errors. Any
        /// other result writes a trace warning naming the errors and rejects the connection.
        /// </summary>
        private static bool ValidateServerCertificate(object p, X509Certificate cert, X509Chain ch, SslPolicyErrors error)
        {
            if (error != SslPolicyErrors.None)
                Trace.WriteLine("Warning, server certificate validation failed: " + error);
            return error == SslPolicyErrors.None;
        }
    }
}
