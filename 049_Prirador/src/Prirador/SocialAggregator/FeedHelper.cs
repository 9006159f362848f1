/*
 * Turns a set of configured data sources, Twitter timelines and RSS or Atom feeds, into HTML
 * fragments sorted newest first, and also posts and deletes tweets and runs the OAuth sign-in
 * steps. GetFeeds sends each enabled source down the Twitter or RSS path. Each path reads
 * FeedCache; on a miss it takes a per-key lock, reads again, fetches, rewrites the text and caches
 * the result with an expiry. Every entry is then serialized next to a merged configuration inside
 * a MyFeed element and rendered by a stylesheet. The stylesheet is either markup stored in the
 * source's _xslt parameter or a default file mapped through HttpContext.Current, so rendering
 * needs a live request. A source that throws yields an error item instead of stopping the others.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.ServiceModel.Syndication;
using System.Net.Security;
using System.Net;
using TweetSharp;
using Hammock;
using Hammock.Serialization;
using Hammock.Authentication.OAuth;
using Prirador.SocialAggregator.Caching;
using System.Xml.XPath;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Prirador.SocialAggregator.Dto;

namespace Prirador.SocialAggregator
{
    /// <summary>
    /// Holds no instance state; what calls share is FeedCache entries and their locks, plus the
    /// certificate callback the static constructor installs for the whole process.
    /// </summary>
    public class FeedHelper
    {
        /// <summary>
        /// The runtime runs this once per application domain before the first member is used, so
        /// the handler is attached once. ServicePointManager is process-wide, so the callback
        /// judges every HTTPS connection made through System.Net, not only the feed requests.
        /// </summary>
        static FeedHelper()
        {
            // custom certificate validation
            ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
        }

        #region Public

        /// <summary>
        /// Returns all items sorted by LastUpdated descending, and a LastUpdate that is the latest
        /// of the incoming lastUpdate and every item's time. For example, lastUpdate 10:00 with
        /// items at 09:00 and 10:05 gives 10:05, and with no items it stays 10:00.
        /// </summary>
        public static PriradorFeeds GetFeeds(DateTime lastUpdate, FeedConfig config, FeedDataSources sources)
        {
            List<FeedItem> feedLst = new List<FeedItem>();
            FeedItem[] items;
            FeedItem err;
            foreach (var feed in sources.DataSource)
            {
                try
                {
                    // A missing Enabled key means the source is used. Any value other than true or
                    // false, in any case, makes bool.Parse throw, and the catch turns that into an
                    // error item for this source.
                    if (feed.DataSourceParams.ContainsKey("Enabled") && !bool.Parse(feed.DataSourceParams["Enabled"]))
                        continue;
                    // items is declared outside the loop, so it is reset each pass; otherwise a
                    // source of an unknown type would re-add the previous source's items.
                    items = null;

                    // The type is matched against the enum member name with an ordinal,
                    // case-sensitive comparison; a source of any other type yields no items and no
                    // error.
                    if (feed.DataSourceType.Equals(DataSourceListType.Twitter.ToString()))//twitter feed
                    {
                        items = GetTwitterFeeds(config, feed);
                    }
                    else if (feed.DataSourceType.Equals(DataSourceListType.RSS.ToString()))
                    {
                        // RSS feed
                        items = GetRssFeeds(config, feed, lastUpdate);
                    }
                                    
                    // The Twitter path returns null when the rate-limit count is negative, so null
                    // means nothing to add, not a failure.
                    if (items != null)
                        feedLst.AddRange(items);
                }
                catch (Exception ex)
                {
                    // Building the error item can itself throw, for example on stylesheet load or
                    // MapPath without a request; that exception is not caught here and ends the
                    // whole call.
                    err = GetErrorFeed(feed, config, ex);
                    if (err != null) feedLst.Add(err);
                }
            }

            //get the last update time in the feed
            List<FeedItem> lst = new List<FeedItem>();
            // maxTime starts at lastUpdate, so it never moves backwards when every item is older.
            DateTime maxTime = lastUpdate;
            foreach (var item in feedLst) 
            {
                if (item.LastUpdated > maxTime) maxTime = item.LastUpdated;
                lst.Add(item);
            }
            // LINQ ordering is stable, so items with equal LastUpdated keep the order in which
            // their sources were processed.
            var itemLst = (from i in lst
                           orderby i.LastUpdated descending
                           select i).ToArray();
            return new PriradorFeeds() { 
                Items = itemLst,
                LastUpdate = maxTime
            };
        }

        /// <summary>
        /// Renders an exception as one Atom entry through the same stylesheet the source would use,
        /// so the error appears inline among the normal items. The item carries the empty GUID as
        /// Id and the current time as LastUpdated.
        /// </summary>
        private static FeedItem GetErrorFeed(FeedDataSource feedSource, FeedConfig config, Exception ex)
        {
            FeedItem feed = null; 
            XslCompiledTransform xslt = new XslCompiledTransform();
            // _xslt holds stylesheet markup itself, not a path; when it is empty, the default Atom
            // stylesheet under the layouts folder is loaded instead.
            string xsl = feedSource.GetSafeStringParam("_xslt", string.Empty);
            if (!string.IsNullOrEmpty(xsl))
                xslt.Load(new XmlTextReader(new StringReader(xsl)));
            else
                xslt.Load(HttpContext.Current.Server.MapPath("/_layouts/15/Prirador.SocialAggregator/atom.xslt"));
            feed = new FeedItem();
            feed.Author = "Prirador Social Aggregator";
            feed.LastUpdated = DateTime.Now;
            feed.Id = Guid.Empty.ToString();
            // The full exception text, stack trace included, goes into the message, with newlines
            // turned into br tags.
            string msg = string.Format("{0} Error<br/><br/>Message: {1}",
                        feedSource.Name, 
                        ex.ToString().Replace(Environment.NewLine, "<br/>"));
            // The span markup is written already entity-escaped, and the message is HTML-encoded
            // on top. After XML parsing, the summary therefore holds the markup as plain text, and
            // the stylesheet decides whether it is emitted as HTML.
            string msgRss =  string.Format(@"
<feed xmlns=""http://www.w3.org/2005/Atom"">
  <entry>
    <title type=""text"">Prirador Social Aggregator</title>
    <summary type=""text"">
        &lt;span style=""color:red;""&gt;{0}&lt;/span&gt;
    </summary>
    <updated>" + DateTime.UtcNow.ToString("s") + @"Z</updated>
  </entry>
</feed>", HttpUtility.HtmlEncode(msg));

            // The configuration XML is placed first, so the stylesheet finds it and the feed as
            // siblings under MyFeed, the same shape the Twitter and RSS paths build.
            string xml = Serialize(GetSupportConfig(config, feedSource));            
            string xmlSource = string.Format("<MyFeed>{0}{1}</MyFeed>", xml, msgRss);
            string htmlString = Transform(xmlSource, xslt);
            feed.Html = htmlString;
            return feed;
        }

        #endregion

        #region Datasourcesupport


        /// <summary>
        /// Posts text as a tweet for the account whose tokens the source holds. _pin, _Token and
        /// _TokenSecret must all exist; otherwise the dictionary indexer throws before any result
        /// is built. On success, the cache entry keyed from _pin is removed, so a later read under
        /// that key refetches.
        /// </summary>
        public static OperationResult CreateFeedItem(FeedDataSource source, string text)
        {
            OperationResult oper = new OperationResult();
            // IsError starts true, so every return that does not reach the success branch reports
            // failure.
            oper.IsError = true;

            string id = string.Empty;
            if (source.DataSourceType.Equals(DataSourceListType.Twitter.ToString()))//twitter feed
            {
                string cachePin = source.DataSourceParams["_pin"];
                string userToken = source.DataSourceParams["_Token"];
                string userTokenSecret = source.DataSourceParams["_TokenSecret"];
                var rateLimit = GetRateLimit(userToken, userTokenSecret);
                // GetRateLimit also reports zero hits when its own call fails, so an unreachable
                // service or bad tokens end here with code 1 rather than in the catch below.
                if (rateLimit.RemainingHits == 0)
                {
                    oper.IsError = true;
                    oper.ErrorCode = "1";
                    oper.ErrorMessage = "hourly update limit is reached, please try again later";
                    return oper;
                }

                try
                {
                    var status = CreateTweet(text, userToken, userTokenSecret);
                    string key = FeedCache.CreateCacheKey(cachePin);
                    FeedCache.Remove(key);
                    oper.IsError = false;
                    oper.Param1 = "successfully updated";
                }
                catch (Exception ex)
                {
                    oper.IsError = true;
                    // A failed send puts the exception message in Param1 and leaves ErrorCode and
                    // ErrorMessage unset, unlike the rate-limit and unknown-source cases.
                    oper.Param1 = ex.Message;
                    return oper;
                }
            }
            else
            {
                // Any non-Twitter source gets code 2 without contacting a service.
                oper.ErrorCode = "2";
                oper.ErrorMessage = "no datasource found";
            }

            return oper;
        }

        /// <summary>
        /// Deletes a tweet by id for the source's account; on success Param2 echoes the deleted
        /// tweet's id. For a non-Twitter source nothing is attempted, and the result comes back
        /// with IsError true and no code or message.
        /// </summary>
        public static OperationResult DeleteFeedItem(FeedDataSource source, string id)
        {
            OperationResult oper = new OperationResult();
            oper.IsError = true;

            if (source.DataSourceType.Equals(DataSourceListType.Twitter.ToString()))//twitter feed
            {
                string userToken = source.DataSourceParams["_Token"];
                string userTokenSecret = source.DataSourceParams["_TokenSecret"];
                var rateLimit = GetRateLimit(userToken, userTokenSecret);
                if (rateLimit.RemainingHits < 0)
                {
                    oper.ErrorCode = "1";
                    oper.ErrorMessage = "hourly update limit is reached, please try again later";
                    return oper;
                }

                try
                {
                    // DeleteTweet parses id with long.Parse, so a non-numeric or out-of-range id
                    // throws there and ends in the catch, with the parse message in Param1.
                    var tweet = DeleteTweet(id, userToken, userTokenSecret);
                    oper.IsError = false;
                    oper.Param1 = "successfully removed item";
                    oper.Param2 = tweet.Id.ToString();
                }
                catch (Exception ex)
                {
                    oper.IsError = true;
                    oper.Param1 = ex.Message;
                }                
            }

            return oper;
        }
        #endregion

        #region Twitter feeds
        /// <summary>
        /// Produces rendered tweet items for one source, using the cached TwitterStatus array for
        /// the _screenname key when present. _screenname is required; the tokens default to empty
        /// strings.
        /// </summary>
        private static FeedItem[] GetTwitterFeeds(FeedConfig config, FeedDataSource ds)
        {
            string filterUser = string.Empty, userToken = string.Empty, userTokenSecret = string.Empty;
            int displayMax = 0;
            string cacheKey;
            TwitterStatus[] tweets = null;
            try
            {
                filterUser = ds.DataSourceParams["_screenname"];
                userToken = ds.GetSafeStringParam("_Token", string.Empty);
                userTokenSecret = ds.GetSafeStringParam("_TokenSecret", string.Empty);
                displayMax = ds.DisplayMax;

                cacheKey = FeedCache.CreateCacheKey(filterUser);

                tweets = FeedCache.Get(cacheKey) as TweetSharp.TwitterStatus[];
            }
            catch (Exception ex)
            {
                // Setup failures are logged with their stage and rethrown, so GetFeeds turns them
                // into an error item.
                UlsLogger.WriteEntry("GetTwitterFeeds Init: " + ex.ToString());
                throw;
            }

            // Double-checked read: the first lookup avoids locking on a hit. The second, under the
            // per-key lock from FeedCache, catches an array another thread inserted while this one
            // waited, so only one thread per key calls the service.
            if (tweets == null)
            {
                object lck = null;
                bool lockTaken = false;
                try
                {
                    // lck is assigned before Monitor.Enter runs, and lockTaken becomes true only
                    // once the lock is held, so the finally releases exactly when the lock was
                    // acquired.
                    Monitor.Enter(lck = FeedCache.GetLock(cacheKey), ref lockTaken);
                    tweets = FeedCache.Get(cacheKey) as TwitterStatus[];
                    if (tweets == null)
                    {
                        //get a rate limit info
                        //if the rate limit is reached, do not update            
                        TwitterRateLimitStatus rateLimit = null;
                        // If the rate-limit call throws, ttl stays at 5 seconds and the fetch
                        // still goes ahead.
                        int ttl = 5;//5 seconds zero hits tweets
                        try
                        {
                            rateLimit = GetRateLimit(userToken, userTokenSecret);
                            // A negative count returns null without fetching; the finally still
                            // releases the lock.
                            if (rateLimit.RemainingHits < 0)
                                return null;
                            //add a flexibility 20%
                            ttl = (int)((rateLimit.ResetTime - DateTime.Now.ToUniversalTime()).TotalSeconds / (rateLimit.RemainingHits * 0.2));
                            // ttl stretches the cache lifetime so that only about a fifth of the
                            // remaining hits are used before the reset time. For example, 900
                            // seconds to reset and 150 hits left gives 900 / (150 × 0.2) = 30
                            // seconds. A reset time already passed gives zero or less and falls
                            // back to 5 seconds.
                            if (ttl <= 0) ttl = 5;//5 seconds zero hits tweets
                        }
                        catch (Exception ex)
                        {
                            UlsLogger.WriteEntry("GetRateLimit: " + ex.ToString());
                        }

                        try
                        {
                            // GetTwitterFeedsInternal rethrows service errors, so a failed fetch
                            // leaves nothing cached and propagates to GetFeeds.
                            tweets = GetTwitterFeedsInternal(displayMax, filterUser, userToken, userTokenSecret);
                            //regex
                            if (tweets != null)
                            {
                                // Matches an http, https or ftp scheme, a host with at least one
                                // dot-separated part, and an optional path. The path's last
                                // character cannot be a period, comma or colon, so trailing
                                // sentence punctuation stays outside the link.
                                string pattern = "(http|ftp|https):\\/\\/[\\w\\-_]+(\\.[\\w\\-_]+)+([\\w\\-\\.,@?^=%&amp;:/~\\+#]*[\\w\\-\\@?^=%&amp;/~\\+#])?";
                                for (int i = 0; i < tweets.Length; i++)
                                {
                                    var txt = tweets[i].Text;
                                    // The link markup is written into the TwitterStatus objects
                                    // before they are cached, so it is applied once per fetch. A
                                    // cache hit skips this loop, which keeps already linked text
                                    // from being wrapped a second time.
                                    tweets[i].Text = Regex.Replace(txt, pattern, match => string.Format("<a href=\"{0}\" target=\"_blank\">{0}</a>", match.Groups[0].Value));
                                }
                                TimeSpan expiration = new TimeSpan(0, 0, ttl);
                                // Only a non-null array is cached; a null result leaves the key
                                // empty, so the next call tries the service again.
                                FeedCache.Insert(cacheKey, tweets, expiration);
                            }
                        }
                        catch (Exception ex)
                        {
                            UlsLogger.WriteEntry("Regular expression: " + ex.ToString());
                            throw;
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(lck);
                    }
                }
            }

            // Rendering runs on every call, cache hit or not, so a changed _xslt takes effect at
            // once while the service itself is only called on a cache miss.
            return ConvertTweets(config, ds, tweets, "/_layouts/15/Prirador.SocialAggregator/twitter.xslt");
        }

        /// <summary>
        /// Returns up to maxCount tweets. When screenName is set and differs from the authenticated
        /// account's own screen name, the named user's timeline is read without retweets; otherwise
        /// the account's home timeline is read. A null profile returns null instead of throwing.
        /// </summary>
        private static TwitterStatus[] GetTwitterFeedsInternal(int maxCount, string screenName, string token, string tokenSecret)
        {
            try
            {
                var service = new TwitterService("YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET");
                service.AuthenticateWith(token, tokenSecret);

                IEnumerable<TweetSharp.TwitterStatus> tweets = null;
                var user = service.GetUserProfile(new GetUserProfileOptions { SkipStatus = true, IncludeEntities=false });
                if (user == null)
                    return null;
                if (!string.IsNullOrEmpty(screenName) && !screenName.Equals(service.GetUserProfile(new GetUserProfileOptions { SkipStatus = true, IncludeEntities=false }).ScreenName))
                    tweets = service.ListTweetsOnUserTimeline(new ListTweetsOnUserTimelineOptions
                    {
                        ScreenName = screenName,
                        Count = maxCount,
                        IncludeRts = false,
                        ContributorDetails = false,
                        TrimUser = false
                    });
                else
                    tweets = service.ListTweetsOnHomeTimeline(new ListTweetsOnHomeTimelineOptions { Count = maxCount });

                // A null timeline means the service call failed; its error message becomes the
                // exception text.
                if (tweets == null)
                    throw new Exception(service.Response.Error.Message);

                return tweets.ToArray();
            }
            catch (Exception ex)
            {
                UlsLogger.WriteEntry("GetTwitterFeedsInternal: " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Sends text as a new status. A null result is turned into an exception carrying the
        /// service error message, which CreateFeedItem reports in Param1.
        /// </summary>
        private static TwitterStatus CreateTweet(string text, string token, string tokenSecret)
        {
            TwitterService service = new TwitterService("YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET");
            service.AuthenticateWith(token, tokenSecret);

            var tweet = service.SendTweet(new SendTweetOptions { Status = text });
            if (tweet == null)
                throw new Exception(service.Response.Error.Message);

            return tweet;
        }

        /// <summary>
        /// Removes the status with the given numeric id and returns the deleted status; failures
        /// surface as exceptions for DeleteFeedItem to catch.
        /// </summary>
        private static TwitterStatus DeleteTweet(string id, string token, string tokenSecret)
        {
            TwitterService service = new TwitterService("YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET");
            service.AuthenticateWith(token, tokenSecret);

            var tweet = service.DeleteTweet(new DeleteTweetOptions { Id = long.Parse(id) });
            if (tweet == null)
                throw new Exception(service.Response.Error.Message);

            return tweet;
        }

        /// <summary>
        /// Renders each tweet separately: the tweet is XML-serialized, placed after the shared
        /// configuration XML inside MyFeed, and transformed with displaySourceName set to the
        /// author's screen name. Item times are converted to UTC so they sort together with feed
        /// entries. A null or empty sequence yields an empty array.
        /// </summary>
        private static FeedItem[] ConvertTweets(FeedConfig config, FeedDataSource ds, IEnumerable<TwitterStatus> runlt, string xsltPath)
        {
            try
            {
                string filePath = HttpContext.Current.Server.MapPath(xsltPath);
                string xsl = ds.GetSafeStringParam("_xslt", string.Empty);
                XslCompiledTransform xslt = new XslCompiledTransform();
                if (!string.IsNullOrEmpty(xsl))
                    xslt.Load(new XmlTextReader(new StringReader(xsl)));
                else
                    xslt.Load(filePath);

                List<FeedItem> feedLst = new List<FeedItem>();
                // The configuration is serialized once and reused for every tweet of this source.
                string xmlConfiguration = Serialize(GetSupportConfig(config, ds));
                if (runlt != null && runlt.Any())
                {
                    foreach (var feed in runlt)
                    {
                        string xmlFeedItem = Serialize(feed);
                        string xmlSource = string.Format("<MyFeed>{0}{1}</MyFeed>", xmlConfiguration, xmlFeedItem);
                        XsltArgumentList param = new XsltArgumentList();
                        param.AddParam("displaySourceName", "", feed.Author.ScreenName);
                        var htmlString = Transform2(xmlSource, param, xslt);

                        FeedItem item = new FeedItem
                        {
                            Html = htmlString,
                            Id = feed.Id.ToString(),
                        };

                        item.LastUpdated = feed.CreatedDate.ToUniversalTime();
                        feedLst.Add(item);
                    }
                }
                return feedLst.ToArray();
            }
            catch (Exception ex)
            {
                UlsLogger.WriteEntry("ConvertTweets: " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Get rate limit status
        /// </summary>
        /// <param name="token"></param>
        /// <param name="tokenSecret"></param>
        /// <returns></returns>
        private static TwitterRateLimitStatus GetRateLimit(string token, string tokenSecret)
        {
            // Rate-limit data is read from the response of an account-settings request, so the
            // check is itself a request to the service. Any exception from that request yields a
            // status with RemainingHits 0, which CreateFeedItem treats as the limit being reached.
            // An empty token leaves the service unauthenticated.
            var info = new TwitterClientInfo();
            info.ConsumerKey = "YOUR_TWITTER_CONSUMER_KEY";
            info.ConsumerSecret = "YOUR_TWITTER_CONSUMER_SECRET";
            var service = new TwitterService(info);
            if (!string.IsNullOrEmpty(token))
                service.AuthenticateWith(token, tokenSecret);

            TwitterRateLimitStatus status;
            try
            {
                SearchOptions opt = new SearchOptions();
                opt.Q = "abcd";
                opt.Count = 100;
                var d = service.GetAccountSettings();
            }
            catch
            {
                status = new TwitterRateLimitStatus();
                status.RemainingHits = 0;

                return status;
            }

            return service.Response.RateLimitStatus;
        }
        #endregion

        #region Twitter Authentication
        public static OAuthToken TwitterAuthorize(string consumerKey, string consumerSecret, string userName, string password)
        {
            return null;
        }

        /// <summary>
        /// Second step of the OAuth sign-in: exchanges the request token string returned through
        /// TwitterGetAuthorizationUrl, plus the verifier, for an access token. A null result with
        /// an error throws that error's message; a null result without one is returned as null.
        /// </summary>
        public static OAuthAccessToken GetAccessToken(string requestToken, string verifier)
        {
            var reqtoken = new OAuthRequestToken { Token = requestToken };
            var service = new TwitterService("YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET");
            var access = service.GetAccessToken(reqtoken, verifier);
            if (access == null)
            {
                var error = service.Response.Error;
                if (error != null)
                    throw new Exception(error.Message);
            }
            
            return access;
        }

        /// <summary>
        /// First step of the sign-in: gets a request token and hands its token string back through
        /// the ref parameter for the later GetAccessToken call. Returns the absolute authorization
        /// URL to send the user to.
        /// </summary>
        public static string TwitterGetAuthorizationUrl(string consumerKey, string consumerSecret, ref string token)
        {
            string url = null;
            var service = new TwitterService("YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET");
            var requestToken = service.GetRequestToken();
            var uri = service.GetAuthorizationUri(requestToken);
            token = requestToken.Token;
            url = uri.AbsoluteUri;
            
            return url;
        }

        /// <summary>
        /// The same request-token call, but with the consumer key and secret passed in. Throws with
        /// the service error when one is reported; otherwise returns whatever the service gave,
        /// null included.
        /// </summary>
        private static OAuthRequestToken GetRequestToken(
            string consumerKey,
            string consumerSecret)
        {
            var service = new TwitterService(consumerKey, consumerSecret);
            
            var requestToken = service.GetRequestToken();
            if (requestToken == null)
            {
                var error = service.Response.Error;
                if (error != null)
                    throw new Exception(error.Message);
            }

            return requestToken;
        }
        #endregion

        #region RSS feed

        /// <summary>
        /// Produces rendered items for one RSS or Atom source. The cache key comes from the _url
        /// value alone, so two sources with the same URL share one cached feed. That shared feed
        /// carries the plain-text, URL-rewrite and truncation choices of whichever source filled
        /// it. _url is required, and DisplayMode is required whenever a fetch happens.
        /// </summary>
        private static FeedItem[] GetRssFeeds(FeedConfig config, FeedDataSource ds, DateTime lastUpdate)
        {
            string feedName = ds.DataSourceParams["_url"];
            int display = ds.DisplayMax;

            string useAuth = ds.GetSafeStringParam("_auth", "false");
            string key = FeedCache.CreateCacheKey(feedName);
            var feed = FeedCache.Get(key) as SyndicationFeed;
            if (feed == null)
            {
                //lock
                object lck = null;
                bool lockTaken = false;
                try
                {
                    // Same double-checked lock as the Twitter path: only one thread per URL
                    // downloads, while the others wait and then read its cached result.
                    Monitor.Enter(lck = FeedCache.GetLock(key), ref lockTaken);
                    feed = FeedCache.Get(key) as SyndicationFeed;
                    if (feed == null)
                    {
                        // TryGetValue leaves a missing credential null; only the Custom mode uses
                        // these values.
                        string userAcc, userPass, userDomain;
                        ds.DataSourceParams.TryGetValue("UserName", out userAcc);
                        ds.DataSourceParams.TryGetValue("UserPass", out userPass);
                        ds.DataSourceParams.TryGetValue("UserDomain", out userDomain);
                        // _auth defaults to "false", which matches no named mode and gives a
                        // request without credentials.
                        feed = GetReadSyndicationFeed(useAuth, lastUpdate, feedName, display, userAcc, userPass, userDomain);
                        // The exact value "Plain text" strips markup. Any other value keeps the
                        // markup and makes img and a URLs absolute against the feed URL.
                        if (ds.DataSourceParams["DisplayMode"] == "Plain text")
                            StripHtml(feed);
                        else
                            RewriteUrl(feed, ds.DataSourceParams["_url"]);

                        string maxLengthValue;
                        // Truncation runs last, so the limit applies to the processed text. It
                        // runs only when the value parses as a positive integer; zero, negative or
                        // non-numeric values leave summaries whole.
                        if (ds.DataSourceParams.TryGetValue("MessageLengthMax", out maxLengthValue))
                        {
                            int messageLengthMax = 0;
                            if (int.TryParse(maxLengthValue, out messageLengthMax))
                            {
                                if (messageLengthMax > 0)
                                {
                                    TruncateHtml(feed, messageLengthMax);
                                }
                            }
                        }

                        // Fetched feeds live for one minute, independent of any rate limit.
                        FeedCache.Insert(key, feed, new TimeSpan(0, 1, 0));
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(lck);
                    }
                }
            }

            //transform with XML serializer                                
            string xmlConfiguration = Serialize(GetSupportConfig(config, ds));
            // Rendering is redone on every call, cache hit or not.
            return Transform3(xmlConfiguration, ds, feed, "/_layouts/15/Prirador.SocialAggregator/atom.xslt");
        }

        #region Special
        /// <summary>
        /// feed.Items is a lazy sequence, so each ToArray builds a new array, but every array holds
        /// the same SyndicationItem objects. That is why assigning Summary through one of them
        /// changes the cached feed. Every non-null summary gains a trailing "..." even when it was
        /// shorter than maxLength.
        /// </summary>
        private static void TruncateHtml(SyndicationFeed feed, int maxLength)
        {
            for (int i = 0; i < feed.Items.ToArray().Length; ++i)
            {
                if (feed.Items.ToArray()[i].Summary == null)
                    continue;
                string html = feed.Items.ToArray()[i].Summary.Text;
                html = stripHTML(html, maxLength, null) + "...";
                TextSyndicationContent summary = new TextSyndicationContent(html);
                feed.Items.ToArray()[i].Summary = summary;
            }
        }

        /// <summary>
        /// Truncates html
        /// </summary>
        /// <param name="strValue"></param>
        /// <param name="maxLength"></param>
        /// <param name="postfix"></param>
        /// <returns></returns>
        private static string stripHTML(string strValue, int maxLength, string postfix)
        {
            //no truncation needed
            if (strValue.Length < maxLength)
                return strValue;

            //remove all comments
            strValue = Regex.Replace(strValue, @"<!--.*?-->", string.Empty, RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
            //find all tags
            MatchCollection tagMatches = Regex.Matches(strValue, @"</?(?<TagName>([A-Z][A-Z0-9]*))[^>]*/?>", RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.IgnoreCase);

            // totalLength counts only characters outside tags, so markup does not use up the
            // budget; tagMatchEndIndex marks where the previous tag ended.
            int totalLength = 0;
            if (tagMatches.Count > 0)
            {
                int tagMatchEndIndex = 0;//index of last end tag
                Stack tagStack = new Stack();//stack of open tags

                foreach (Match tagMatch in tagMatches)
                {
                    string tagName = tagMatch.Groups["TagName"].Value;//name of tag

                    //check if truncation needed
                    if (totalLength + (tagMatch.Index - tagMatchEndIndex) > maxLength)
                    {
                        // The cut lands maxLength - totalLength characters past the end of the
                        // previous tag, and open tags are then closed innermost first. For
                        // "<b>Hello world</b>" with maxLength 5: <b> is pushed and the end index
                        // becomes 3. At </b> (index 14), 0 + 11 exceeds 5, so the cut is at 3 + 5
                        // = 8, giving "<b>Hello" and then "</b>".
                        tagMatchEndIndex += (maxLength - totalLength);
                        // needs truncation
                        StringBuilder sb = new StringBuilder(tagMatchEndIndex + 128);
                        sb.Append(strValue.Substring(0, tagMatchEndIndex));
                        if (postfix != null)
                            sb.Append(postfix);
                        while (tagStack.Count > 0) //stack for opened tags
                        {
                            string remainingTag = (string)tagStack.Pop();
                            sb.AppendFormat("</{0}>", remainingTag);
                        }
                        return sb.ToString();
                    }
                    // An end tag pops the stack until it finds its own name, ignoring case;
                    // unmatched open tags above it are dropped as if closed.
                    if (tagMatch.Value.StartsWith("</"))//end tag
                    {
                        while (tagStack.Count > 0) //stack for opened tags
                        {
                            string headTag = (string)tagStack.Pop();
                            if (string.Compare(headTag, tagName, true) == 0)
                                break;
                            /*
				            NOTE: this is an error tolerant implementation. 
				            For example, given the following input:
				            <HTML><BODY><B><BODY>something</BODY> ...
				            this algorithm will attempt to skip <BODY> and close <HTML>
				            In this case we simply assume that the user have forgotten to close the <B> tag
				            */
                        }
                    }
                    totalLength += (tagMatch.Index - tagMatchEndIndex);
                    // Self-closing tags, end tags, BR and HR are not pushed, so they are never
                    // closed again at the cut.
                    if (!tagMatch.Value.EndsWith("/>")
                        && !tagMatch.Value.StartsWith("</")
                        && (string.Compare(tagName, "BR", true) != 0)
                        && (string.Compare(tagName, "HR", true) != 0))
                        tagStack.Push(tagName);
                    // The next text segment is measured from the end of this tag.
                    tagMatchEndIndex = tagMatch.Index + tagMatch.Length;

                }
                // When no cut was needed before the last tag, the input is returned whole.
                return strValue;
            }

            //no html-tag logic forward
            return strValue.Substring(0, Math.Min(strValue.Length, maxLength)) + postfix;
        }


        /// <summary>
        /// Rewrites relative image sources and link targets in every summary to absolute URLs based
        /// on feedName. The image pattern only matches tags ending in "/&gt;", so an img without
        /// the closing slash is left as written. The items are changed through the same shared
        /// objects as in TruncateHtml.
        /// </summary>
        private static void RewriteUrl(SyndicationFeed feed, string feedName)
        {
            string patternImg = @"<img[^>]*?src\=[\x27\x22](?<Url>[^\x27\x22]*)[\x27\x22][^>]*?/>";
            string patternA = @"<a[^>]*?href\=[\x27\x22](?<Url>[^\x27\x22]*)[\x27\x22][^>]*?>";
            for (int i = 0; i < feed.Items.ToArray().Length; i++)
            {
                if (feed.Items.ToArray()[i].Summary == null)
                    continue;
                string html = feed.Items.ToArray()[i].Summary.Text;
                html = ReplaceUrl(html, patternImg, feedName);
                html = ReplaceUrl(html, patternA, feedName);
                TextSyndicationContent summary = new TextSyndicationContent(html);
                feed.Items.ToArray()[i].Summary = summary;
            }
        }

        /// <summary>
        /// For each match, the captured quoted URL is resolved: an absolute one is kept as parsed,
        /// and a relative one is combined with the base. For example, img/a.png under a feed at
        /// /blog/rss becomes /blog/img/a.png on the feed's host. Every occurrence of the original
        /// text inside that tag is replaced. If the base is not a valid absolute URI, the
        /// constructor throws and the tag stays unchanged.
        /// </summary>
        private static string ReplaceUrl(string html, string pattern, string url)
        {
            string str;
            str = Regex.Replace(html, pattern, 
               match =>
                {
                    string _url = match.Groups["Url"].Value;
                    try
                    {
                        Uri uri;
                        Uri.TryCreate(_url, UriKind.Absolute, out uri);
                        if (uri == null)
                            uri = new Uri(new Uri(url), _url);

                        return match.Value.Replace(_url, uri.ToString());
                    }
                    catch (Exception)
                    {
                        return match.Value;
                    }

                });

            return str;
        }

        /// <summary>
        /// Chooses how the download authenticates from the _auth value. Default uses the current
        /// identity's credentials. Elevated runs the download inside RunWithElevatedPrivileges, so
        /// the default credentials are those of the application pool. Custom sends the stored user,
        /// password and domain, and any other value sends no credentials.
        /// </summary>
        private static SyndicationFeed GetReadSyndicationFeed(string useAuth, DateTime lastUpdate, string feedName, int display, string userAcc, string userPass, string userDomain)
        {
            SyndicationFeed feed = null;
            switch (useAuth)
            {
                case "Default": /// windows authentication
                    {
                        var client = new System.Net.WebClient();
                        client.UseDefaultCredentials = true;
                        client.Credentials = CredentialCache.DefaultCredentials;

                        feed = LoadFeed(client, feedName, display);

                        break;
                    }
                case "Elevated": /// Authentication as Application pool
                    {
                        var client = new System.Net.WebClient();
                        SPSecurity.CodeToRunElevated process = new SPSecurity.CodeToRunElevated(() =>
                        {
                            client.Credentials = CredentialCache.DefaultCredentials;
                            feed = LoadFeed(client, feedName, display);
                        });
                        // feed is captured by the delegate, so the value assigned inside the
                        // elevated block is what the method returns.
                        SPSecurity.RunWithElevatedPrivileges(process);
                        break;
                    }
                case "Custom":
                    {
                        var client = new System.Net.WebClient();
                        /// Set to false, to prevent any implicit authentication
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(userAcc, userPass, userDomain);

                        feed = LoadFeed(client, feedName, display);
                        break;
                    }
                default:
                    {
                        var client = new System.Net.WebClient();
                        feed = LoadFeed(client, feedName, display);
                        break;
                    }
            }
            return feed;
        }

        /// <summary>
        /// Downloads the URL and parses it as Atom 1.0 or RSS 2.0, whichever recognises the root
        /// element; anything else throws. Only the first display items are kept. URLs containing
        /// the Facebook domain, in any case, bypass the WebClient and its credentials; they are
        /// fetched with a browser user agent and read through FaceBookReader.
        /// </summary>
        private static SyndicationFeed LoadFeed(WebClient client, string feedName, int display)
        {
            Stream stream = null;

            try
            {
                bool isfb = false;
                if (feedName.ToLower().Contains("facebook.com"))
                {
                    var f = WebRequest.Create((feedName)) as HttpWebRequest;
                    f.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)";
                    stream = f.GetResponse().GetResponseStream();                    
                    isfb = true;
                }
                else
                {
                    stream = client.OpenRead(feedName);
                }

                using (var rdr = CreateXmlReader(stream, isfb))
                {
                    SyndicationFeedFormatter formatter = null;
                    var atom10FeedFormatter = new Atom10FeedFormatter();
                    var rss20FeedFormatter = new Rss20FeedFormatter();

                    // Moving to the root element first lets each CanRead inspect the root
                    // element's name instead of the XML declaration.
                    if (rdr.ReadState == ReadState.Initial)
                        rdr.MoveToContent();
                    if (atom10FeedFormatter.CanRead(rdr))
                        formatter = atom10FeedFormatter;
                    if (rss20FeedFormatter.CanRead(rdr))
                        formatter = rss20FeedFormatter;

                    // Neither formatter recognised the root element.
                    if (formatter == null)
                        throw new NullReferenceException("formatter");

                    formatter.ReadFrom(rdr);
                    SyndicationFeed feed = formatter.Feed;
                    // Take keeps at most display items; a display of zero or less leaves the feed
                    // empty. The items were already read into memory, so the stream can be closed
                    // below.
                    feed.Items = feed.Items.Take(display);
                    return feed;
                }
            }
            finally
            {
                // Closing the stream here covers both branches, the Facebook response stream
                // included; the reader itself is disposed by the using block.
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Picks the reader by source. Clearing XmlResolver stops the reader from fetching external
        /// DTDs or entities named in the document.
        /// </summary>
        private static XmlTextReader CreateXmlReader(Stream stream, bool isFacebook)
        {
            XmlTextReader rdr = null;
            if (isFacebook)
                rdr = new FaceBookReader(stream);
            else
                rdr = new SyndicationFeedXmlReader(stream);
            rdr.XmlResolver = null;
            return rdr;
        }

        /// <summary>
        /// Replaces each summary with its text-only form, through the same shared item objects as
        /// TruncateHtml.
        /// </summary>
        private static void StripHtml(SyndicationFeed feed)
        {
            for (int i = 0; i < feed.Items.ToArray().Length; ++i)
            {
                if (feed.Items.ToArray()[i].Summary == null)
                    continue;
                string html = feed.Items.ToArray()[i].Summary.Text;
                html = RemoveHtml(html);
                TextSyndicationContent summary = new TextSyndicationContent(html);
                feed.Items.ToArray()[i].Summary = summary;
            }
        }

        /// <summary>
        /// Converts markup to text in order. It keeps only the body content when a body element
        /// exists, drops scripts and comments, turns BR tags into line breaks and every other tag
        /// into a space. Only then are entities decoded, so an encoded &amp;lt; survives as a
        /// literal character instead of being removed as a tag. For example, "&lt;p&gt;a &amp;amp;
        /// b&lt;br/&gt;c&lt;/p&gt;" becomes " a &amp; b", a line break, then "c ". Null or empty
        /// input gives an empty string.
        /// </summary>
        private static string RemoveHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;

            string HTMLTagPattern = "</?(?<TagName>([A-Z][A-Z0-9]*))[^>]*/?>";
            //extract content between body tags
            Match matchBody = Regex.Match(html, @"<body[^>]*>(?<HtmlBody>[\s\S]*?)</body>", RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.IgnoreCase);
            string body;
            if (matchBody.Success && matchBody.Groups["HtmlBody"].Value != null)
                body = matchBody.Groups["HtmlBody"].Value;
            else
                body = html;
            //remove javascript
            body = Regex.Replace(body, @"<script[^>]*>[\s\S]*?</script>", string.Empty, RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.IgnoreCase);
            //remove html comments
            body = Regex.Replace(body, @"<!--.*?-->", string.Empty, RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
            //remove <BR>
            body = Regex.Replace(body, @"<BR[^>]*/?>", "\r\n", RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.IgnoreCase);
            //remove HTML tags
            body = Regex.Replace(body, HTMLTagPattern, " ", RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.IgnoreCase);
            html = HttpUtility.HtmlDecode(body);

            return html;
        }

        /// <summary>
        /// Renders each feed entry separately. A clone of the feed without its items keeps the
        /// channel metadata. Each pass gives the clone one entry, saves it as Atom 1.0 text, wraps
        /// that with the configuration in MyFeed and transforms it with displaySourceName set to
        /// the source's Name. The stylesheet is loaded once per call and reused for all entries.
        /// </summary>
        private static FeedItem[] Transform3(string configuration, FeedDataSource feedSource, SyndicationFeed f, string xsltPath)
        {
            string filePath = HttpContext.Current.Server.MapPath(xsltPath);
            var clone = f.Clone(false);
            XslCompiledTransform xtr = new XslCompiledTransform();
            string xsl = feedSource.GetSafeStringParam("_xslt", string.Empty);
            string serviceName = feedSource.Name;
            XsltArgumentList argumentList = new XsltArgumentList();
            argumentList.AddParam("displaySourceName","", serviceName);

            if (string.IsNullOrEmpty(xsl))
                xtr.Load(filePath);
            else
                xtr.Load(new XmlTextReader(new StringReader(xsl)));
            var feedList = new List<FeedItem>();

            foreach (var item in f.Items)
            {
                StringWriter sWriter = new StringWriter();
                XmlTextWriter textWriter = new XmlTextWriter(sWriter);
                var lst = new List<SyndicationItem>();
                lst.Add(item);                
                // A year before 1900 marks an unset date, since the default is year 1; copying
                // PublishDate in gives the Atom output a real updated value. This changes the item
                // held in the cache, so the change persists across calls.
                if (item.LastUpdatedTime.Year < 1900)
                    item.LastUpdatedTime = item.PublishDate;
                clone.Items = lst.ToArray();
                clone.SaveAsAtom10(textWriter);
                string xmlSource = string.Format("<MyFeed>{0}{1}</MyFeed>", configuration, sWriter.ToString());
                var htmlString = Transform2(xmlSource, argumentList, xtr);
                                                
                FeedItem feedItem = new FeedItem();
                feedItem.Html = htmlString;
                feedItem.Id = item.Id;
                // LastUpdated prefers PublishDate and falls back to LastUpdatedTime, then converts
                // to UTC. For example, an unset PublishDate and LastUpdatedTime 10:00 at +02:00
                // give 08:00 UTC.
                feedItem.LastUpdated = (item.PublishDate.Year < 1900 ? item.LastUpdatedTime : item.PublishDate).UtcDateTime;

                feedList.Add(feedItem);
            }

            return feedList.ToArray();
        }
        #endregion

        /// <summary>
        /// Reader for Facebook feeds: after the end of a channel element, it skips every following
        /// sibling element, so the formatter sees nothing after the channel.
        /// </summary>
        public class FaceBookReader : XmlTextReader
        {
            public FaceBookReader(Stream s) : base(s) { } 
            public FaceBookReader(string s) : base(s) { } 

            public override void ReadEndElement()
            {
                // The name is read before the base call, because ReadEndElement moves the reader
                // past the end tag.
                string name = this.LocalName.ToLower();
                base.ReadEndElement();
                switch (name)
                {
                    case "channel":
                        {
                            while (this.IsStartElement())
                                this.Skip();
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Reader that shields the formatters from dates they cannot parse. The formatter calls
        /// IsStartElement with each element name it looks for, and the override notes whether that
        /// name is one of the listed date elements. ReadString then tries the formatter's own
        /// non-public DateFromString through reflection, and replaces the text when that throws.
        /// </summary>
        public class SyndicationFeedXmlReader : XmlTextReader
        {
            readonly string[] _rss20DateTimeProperties = new[] { "pubDate" };
            readonly string[] _atom10DateTimeProperties = new[] { "updated", "published", "lastBuildDate" };
            bool _isRss20Node;
            bool _isAtom10Node;

            public SyndicationFeedXmlReader(Stream s) : base(s) { } 

            public override bool IsStartElement(string localname, string ns)
            {
                // The flags reflect only the most recent IsStartElement call, so ReadString
                // depends on the formatter checking an element's name right before reading its
                // text.
                _isRss20Node = _rss20DateTimeProperties.Contains(localname);
                _isAtom10Node = false;
                if (_atom10DateTimeProperties.Contains(localname))
                {
                    _isAtom10Node = true;
                }

                return base.IsStartElement(localname, ns);
            }

            public override string ReadString()
            {
                var str = base.ReadString();

                try
                {
                    if (_isRss20Node)
                    {
                        var method = typeof(Rss20FeedFormatter).GetMethod("DateFromString", BindingFlags.NonPublic | BindingFlags.Static);
                        // Reflection wraps the parser's exception in TargetInvocationException,
                        // which is what the catch expects. If the method is not found, the ?.
                        // skips the check and the text passes through.
                        method?.Invoke(null, new object[] { str, this });
                    }

                    if (_isAtom10Node)
                    {
                        var method = typeof(Atom10FeedFormatter).GetMethod("DateFromString", BindingFlags.NonPublic | BindingFlags.Instance);
                        method?.Invoke(new Atom10FeedFormatter(), new object[] { str, this });
                    }
                }
                catch (TargetInvocationException)
                {
                    // An unparsable date is replaced with the current UTC time formatted with the
                    // RFC 1123 pattern, so the entry still loads but shows the fetch time.
                    var dateTimeFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
                    return DateTimeOffset.UtcNow.ToString(dateTimeFormat.RFC1123Pattern);
                }

                return str;
            }
        }
        #endregion

        #region Transformations
        /// <summary>
        /// Serialize is not working for webgears definition of TwitterStatus
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static string Serialize(object o)
        {
            // Serializes o without an XML declaration so the result can be embedded inside the
            // MyFeed element. The extra types TwitterMention, TwitterHashTag, TwitterUrl and
            // TwitterMedia let the serializer handle the entity objects a tweet may carry.
            string str;
            try
            {
                StringBuilder sb = new StringBuilder();
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.OmitXmlDeclaration = true;
                XmlWriter writer = XmlWriter.Create(sb, settings);
                XmlSerializer xmlSer = new XmlSerializer(o.GetType(),
                    new Type[] {typeof(TwitterMention), typeof(TwitterHashTag),
                                typeof (TwitterUrl),typeof(TwitterMedia)});
                xmlSer.Serialize(writer, o);
                str = sb.ToString();
            }
            catch (Exception) //try to fix utf-8 errors
            {
                // The fallback treats o as a TwitterStatus. It passes its text fields, and those
                // of RetweetedStatus, through a UTF-8 round trip and serializes again. The round
                // trip turns lone surrogate characters, which the XML writer rejects, into the
                // Unicode replacement character.
                var tweet = o as TweetSharp.TwitterStatus;
                tweet.Text = EncodeUtf8(tweet.Text);
                tweet.TextAsHtml = EncodeUtf8(tweet.TextAsHtml);
                tweet.TextDecoded = EncodeUtf8(tweet.TextDecoded);

                tweet.RetweetedStatus.Text = EncodeUtf8(tweet.RetweetedStatus.Text);
                tweet.RetweetedStatus.TextAsHtml = EncodeUtf8(tweet.RetweetedStatus.TextAsHtml);
                tweet.RetweetedStatus.TextDecoded = EncodeUtf8(tweet.RetweetedStatus.TextDecoded);

                str = Serialize(tweet);
            }
            return str;
        }

        /// <summary>
        /// Encoding and decoding with UTF-8 returns the same text for well-formed strings; only
        /// invalid UTF-16 sequences change.
        /// </summary>
        private static string EncodeUtf8(string decodedString)
        {
            Encoding utf8 = Encoding.UTF8;
            byte[] encodedBytes = utf8.GetBytes(decodedString);
            return utf8.GetString(encodedBytes);
        }
        #endregion

        #region Web helper
        /// <summary>
        /// Loads a named stylesheet from the layouts folder, mapped through the current request;
        /// for example, "atom" loads atom.xslt. A missing file throws from Load.
        /// </summary>
        public static XslCompiledTransform LoadXsl(string name)
        {
            string filePath = HttpContext.Current.Server.MapPath(string.Format("/_layouts/15/Prirador.SocialAggregator/{0}.xslt", name));
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(filePath);
            return xslt;
        }

        /// <summary>
        /// Parses the XML string, runs the stylesheet with no arguments, and returns what it wrote
        /// through an HtmlTextWriter over a StringWriter.
        /// </summary>
        public static string Transform(string xml, XslCompiledTransform transform)
        {
            XPathDocument xmlReader = new XPathDocument(new StringReader(xml));
            StringWriter textWriter = new StringWriter();
            HtmlTextWriter htmlWriter = new HtmlTextWriter(textWriter);
            try
            {
                transform.Transform(xmlReader, null, htmlWriter);
            }
            catch
            {
                throw;
            }
            return textWriter.ToString();
        }

        /// <summary>
        /// Transform XML using XSLT written in ascx resource. (Document is a Prirador App based). Used to render with Prirador XSLT
        /// </summary>
        /// <param name="xml">xml string</param>
        /// <param name="argumentList">xslt arguments (for SPContext.Current.Context.Request)</param>
        /// <param name="transform">transformation</param>
        /// <returns>rendered content</returns>
        public static string Transform2(
            string xml, XsltArgumentList argumentList, XslCompiledTransform transform)
        {
            // Same as Transform but passes argumentList, which the callers here use for
            // displaySourceName. Exceptions from parsing or transforming reach the caller
            // unchanged.
            XPathDocument xmlReader = new XPathDocument(new StringReader(xml));
            StringWriter textWriter = new StringWriter();
            HtmlTextWriter htmlWriter = new HtmlTextWriter(textWriter);
            //xml reader
            try
            {
                transform.Transform(xmlReader, argumentList, htmlWriter);
            }
            catch
            {
                throw;
            }

            return textWriter.ToString();
        }
        #endregion

        #region Security/Configuration
        /// <summary>
        /// Accepts a server certificate only when there are no policy errors; otherwise it traces
        /// the error flags and rejects the connection.
        /// </summary>
        private static bool ValidateServerCertificate(
        object sender,
        System.Security.Cryptography.X509Certificates.X509Certificate certificate,
        System.Security.Cryptography.X509Certificates.X509Chain chain,
        SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            Trace.WriteLine("Warning, certificate validation failed: " + sslPolicyErrors);
            return false;
        }

        /// <summary>
        /// Builds the configuration handed to the stylesheet: the client id, every static
        /// parameter, every data source parameter as a name-value pair, and finally DataSource_ID.
        /// Keys are not deduplicated, so a name present in both places appears twice, static value
        /// first.
        /// </summary>
        private static FeedConfig GetSupportConfig(FeedConfig config, FeedDataSource dataSource)
        {
            FeedConfig supportConfig = new FeedConfig();

            /// Client id
            supportConfig.ClientId = config.ClientId;

            /// Static parameters
            foreach (FeedConfigParam param in config.Params)
            {
                supportConfig.Params.Add(param);
            }

            /// Datasource parameters
            foreach (string key in dataSource.DataSourceParams.Keys)
            {
                supportConfig.Params.Add(new FeedConfigParam(key, dataSource.DataSourceParams[key]));
            }

            //fixing feed
            supportConfig.Params.Add(new FeedConfigParam("DataSource_ID", dataSource.ID.ToString()));

            return supportConfig;
        }
        #endregion
    }
}
