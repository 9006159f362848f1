// Stand-in for TweetSharp/Hammock, the Twitter client of the Social Aggregator (049): the types and members the part
// names. Twitter is not reachable from here: the service keeps one timeline in memory (statuses sent through it, newest
// first); request and access tokens are made up locally, and the authorisation page address points at 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TweetSharp
{
    public class TwitterUser { public long Id { get; set; } public string ScreenName { get; set; } public string Name { get; set; } }
    public class TwitterMention { public string ScreenName { get; set; } }
    public class TwitterHashTag { public string Text { get; set; } }
    public class TwitterUrl { public string Value { get; set; } }
    public class TwitterMedia { public string MediaUrl { get; set; } }
    public class TwitterError { public string Message { get; set; } }
    public class TwitterRateLimitStatus { public int RemainingHits { get; set; } public DateTime ResetTime { get; set; } = DateTime.UtcNow.AddMinutes(15); }
    public class TwitterAccount { public string ScreenName { get; set; } }
    public class TwitterResponse { public TwitterError Error { get; set; } public TwitterRateLimitStatus RateLimitStatus { get; set; } = new TwitterRateLimitStatus { RemainingHits = 100 }; }
    public class TwitterClientInfo { public string ConsumerKey { get; set; } public string ConsumerSecret { get; set; } }

    public class TwitterStatus
    {
        public long Id { get; set; }
        public string Text { get; set; }
        public string TextAsHtml { get; set; }
        public string TextDecoded { get; set; }
        public DateTime CreatedDate { get; set; }
        public TwitterUser Author { get; set; }
        public TwitterStatus RetweetedStatus { get; set; }
    }

    public class GetUserProfileOptions { public bool? SkipStatus { get; set; } public bool? IncludeEntities { get; set; } }
    public class ListTweetsOnUserTimelineOptions { public string ScreenName { get; set; } public int? Count { get; set; } public bool? IncludeRts { get; set; } public bool? ExcludeReplies { get; set; } public bool? ContributorDetails { get; set; } public bool? TrimUser { get; set; } }
    public class ListTweetsOnHomeTimelineOptions { public int? Count { get; set; } }
    public class SendTweetOptions { public string Status { get; set; } }
    public class DeleteTweetOptions { public long Id { get; set; } }
    public class SearchOptions { public string Q { get; set; } public int? Count { get; set; } }

    public class OAuthToken { public string Token { get; set; } public string TokenSecret { get; set; } }
    public class OAuthRequestToken : OAuthToken { }
    public class OAuthAccessToken : OAuthToken { public string ScreenName { get; set; } public int UserId { get; set; } }

    public class TwitterService
    {
        private static readonly List<TwitterStatus> Timeline = new List<TwitterStatus>();
        private static long nextId = 1;
        private string token;

        /// <summary>
        /// Both constructors ignore the consumer key and secret, which TweetSharp uses to sign
        /// requests.
        /// </summary>
        public TwitterService(string consumerKey, string consumerSecret) { }
        public TwitterService(TwitterClientInfo info) { }

        public TwitterResponse Response { get; } = new TwitterResponse();

        public void AuthenticateWith(string token, string tokenSecret) { this.token = token; }

        /// <summary>
        /// Built from the token given to AuthenticateWith (empty before it), with Id left 0;
        /// TweetSharp gets the account from Twitter.
        /// </summary>
        private TwitterUser Me { get { return new TwitterUser { ScreenName = token ?? "", Name = token ?? "" }; } }

        public TwitterUser GetUserProfile(GetUserProfileOptions options) { return Me; }
        public TwitterAccount GetAccountSettings() { return new TwitterAccount { ScreenName = Me.ScreenName }; }

        public IEnumerable<TwitterStatus> ListTweetsOnHomeTimeline(ListTweetsOnHomeTimelineOptions options)
        {
            // Gives every stored status, not only those of followed accounts as Twitter's home
            // timeline does.
            lock (Timeline) return Timeline.Take(options.Count ?? 20).ToList();
        }

        public IEnumerable<TwitterStatus> ListTweetsOnUserTimeline(ListTweetsOnUserTimelineOptions options)
        {
            lock (Timeline) return Timeline.Where(t => t.Author.ScreenName == options.ScreenName).Take(options.Count ?? 20).ToList();
        }

        public TwitterStatus SendTweet(SendTweetOptions options)
        {
            var status = new TwitterStatus { Text = options.Status, TextAsHtml = options.Status, TextDecoded = options.Status, CreatedDate = DateTime.UtcNow, Author = Me };
            lock (Timeline) { status.Id = nextId++; Timeline.Insert(0, status); }
            return status;
        }

        public TwitterStatus DeleteTweet(DeleteTweetOptions options)
        {
            lock (Timeline)
            {
                var status = Timeline.FirstOrDefault(t => t.Id == options.Id);
                if (status == null) Response.Error = new TwitterError { Message = "No status found with that ID." };
                else Timeline.Remove(status);
                return status;
            }
        }

        public OAuthRequestToken GetRequestToken() { return new OAuthRequestToken { Token = Guid.NewGuid().ToString("N"), TokenSecret = "" }; }
        public Uri GetAuthorizationUri(OAuthRequestToken token) { return new Uri("http://127.0.0.1/oauth/authorize?oauth_token=" + token.Token); }

        public OAuthAccessToken GetAccessToken(OAuthRequestToken requestToken, string verifier)
        {
            if (string.IsNullOrEmpty(verifier)) { Response.Error = new TwitterError { Message = "Invalid PIN." }; return null; }
            // ScreenName is the request token itself, so after AuthenticateWith with this token
            // the user's screen name is that token; Twitter returns the account's real screen
            // name.
            return new OAuthAccessToken { Token = requestToken.Token, TokenSecret = verifier, ScreenName = requestToken.Token };
        }
    }
}

namespace Hammock { internal static class Namespace { } }
namespace Hammock.Serialization { internal static class Namespace { } }
namespace Hammock.Authentication.OAuth { internal static class Namespace { } }
