/*
 * Exposes script-callable web service methods that load, post and delete aggregated feed items.
 * Each method first turns the client's description of its data sources into configured sources
 * through FeedDataSourceHelper, then passes the actual work to FeedHelper. LoadFeeds can empty the
 * feed cache before fetching. It also turns any failure into a normal result holding one
 * HTML-encoded error item, instead of a fault.
 */
using System;
using System.Web;
using System.Web.Services;
using Prirador.SocialAggregator.Dto;

namespace Prirador.SocialAggregator.DataSources
{
    /// <summary>
    /// Feed Web Service
    /// </summary>
    [WebService(Namespace = "http://schemas.product.example/sharepoint/aggregator/2014", Description = "Feed Web Service for Prirador Social Aggregator", Name = "FeedWebService")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]

    [System.Web.Script.Services.ScriptService]
    public class FeedWebService : WebService
    {
        [WebMethod]
        public PriradorFeeds LoadFeeds(string lastUpdateDate, ClientFeedDataSources dataSources, bool useCache)
        {

            try
            {
                // The date must have six dot-separated integer fields in the order year, month,
                // day, hour, minute, second, and is read as UTC; fewer fields or non-numeric parts
                // throw and end up in the catch below.
                var parts = lastUpdateDate.Split('.');
                var d1 = new DateTime(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]),
                                      int.Parse(parts[3]), int.Parse(parts[4]), int.Parse(parts[5]),
                                      DateTimeKind.Utc);

                // Clearing the cache before the fetch makes this call rebuild its items from the
                // sources instead of reusing cached results.
                if (!useCache)
                {
                    Caching.FeedCache.Clear();
                }

                var config = FeedDataSourceHelper.GetConfig(dataSources);
                var ds = FeedDataSourceHelper.GetDataSources(dataSources);

                var result = FeedHelper.GetFeeds(d1, config, ds);

                return result;
            }
            catch (Exception e)
            {
                // Errors come back as an ordinary feed with a single item, and the exception text
                // is HTML-encoded so that it shows as plain text if inserted as markup.
                var result = new PriradorFeeds();
                result.LastUpdate = DateTime.Now;
                UlsLogger.WriteEntry(e.ToString());
                var error = new FeedItem();
                error.Html = HttpUtility.HtmlEncode(e.Message);
                result.Items = new[] { error };
                return result;
            }
        }


        [WebMethod]
        public OperationResult UpdateFeed(ClientFeedDataSources dataSources, ClientFeedDataSource dataSource, string text)
        {
            // Unlike LoadFeeds, there is no catch here, so a failure while resolving or posting
            // reaches the caller as a service fault.
            var ds = FeedDataSourceHelper.GetDataSource(dataSources, dataSource);
            var result = FeedHelper.CreateFeedItem(ds, text);
            return result;
        }


        [WebMethod]
        public OperationResult DeleteFeed(ClientFeedDataSources dataSources, ClientFeedDataSource dataSource, string id)
        {
            var ds = FeedDataSourceHelper.GetDataSource(dataSources, dataSource);
            var result = FeedHelper.DeleteFeedItem(ds, id);
            return result;
        }
    }
}
