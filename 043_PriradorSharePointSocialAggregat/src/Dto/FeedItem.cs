/*
 * Shapes an aggregated feed: PriradorFeeds pairs the time of the last update with an array of
 * FeedItem entries, each holding rendered HTML plus its id, source, author and update time.
 */
using System;

namespace Prirador.SharePoint.SocialAggregator.Dto
{
    public class PriradorFeeds
    {
        public DateTime LastUpdate { get; set; }
        public FeedItem[] Items { get; set; }
    }
    public class FeedItem
    {
        public FeedItem() { }
        public String Html
        {
            get { return _Html; }
            set { _Html = value; }
        }
        private String _Html = String.Empty;
        public String Id
        {
            get { return _Id; }
            set { _Id = value; }
        }
        private String _Id = String.Empty;
        public String Source
        {
            get { return _Source; }
            set { _Source = value; }
        }
        private String _Source = String.Empty;
        public String Author
        {
            get { return _Author; }
            set { _Author = value; }
        }
        private String _Author = String.Empty;
        public DateTime LastUpdated
        {
            get { return _LastUpdated; }
            set { _LastUpdated = value; }
        }
        /// <summary>
        /// Stays at DateTime.MinValue until set, and every string property starts as an empty
        /// string rather than null.
        /// </summary>
        private DateTime _LastUpdated = DateTime.MinValue;
    }
}
