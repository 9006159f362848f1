/*
 * Exposes the feed operations to the page's client script as an ASMX service, which the
 * ScriptService attribute also opens to JSON calls. LoadFeeds parses the client's last-update
 * stamp, optionally empties the feed cache, and passes the resolved config and sources to
 * FeedHelper. UpdateFeed and DeleteFeed resolve a single source from the client collection and
 * forward it to FeedHelper.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

using Prirador.SharePoint.SocialAggregator.Dto;
using Prirador.SharePoint.SocialAggregator.Caching;
using Prirador.SharePoint.SocialAggregator.Configuration;

namespace Prirador.SharePoint.SocialAggregator.DataSources
{
    [WebService(Namespace = "http://schemas.vendor.example/sharepoint/aggregator/2010")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.Web.Script.Services.ScriptService]
    [System.ComponentModel.ToolboxItem(false)]
    public class FeedWebService : System.Web.Services.WebService
    {
        [WebMethod]
        public PriradorFeeds LoadFeeds(string lastUpdateDate, ClientFeedDataSources dataSources, bool useCache)
        {
            PriradorFeeds result = null;

            try
            {
                // The stamp must hold six dot-separated integers in the order year, month, day,
                // hour, minute, second, and is read as UTC. Fewer parts, a non-number or a null
                // string throws and ends up in the catch below.
                string[] parts = lastUpdateDate.Split('.');
                DateTime lastUpdate = new DateTime(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), 
                    int.Parse(parts[3]), int.Parse(parts[4]), int.Parse(parts[5]), DateTimeKind.Utc);

                if (!useCache)
                {
                    FeedCache.Clear();
                }

                result = FeedHelper.GetFeeds(lastUpdate, FeedDataSourceHelper.GetConfig(dataSources), FeedDataSourceHelper.GetDataSources(dataSources));
            }
            catch (Exception ex)
            {
                // On any failure the caller still gets a feeds object. It holds one item whose
                // HTML is the encoded exception message, and the full exception goes to the ULS
                // log.
                result = new PriradorFeeds();
                result.LastUpdate = DateTime.Now;

                UlsLogger.WriteUlsLog(ex.ToString());

                FeedItem error = new FeedItem { Html = HttpUtility.HtmlEncode(ex.Message) };
                result.Items = new FeedItem[] { error };
            }

            return result;
        }

        [WebMethod]
        public OperationResult UpdateFeed(ClientFeedDataSources dataSources, ClientFeedDataSource dataSource, string text)
        {
            // There is no catch here, so a failure reaches the client as a service fault rather
            // than as an OperationResult.
            return FeedHelper.CreateFeedItem(FeedDataSourceHelper.GetDataSource(dataSources, dataSource), text);
        }

        [WebMethod]
        public OperationResult DeleteFeed(ClientFeedDataSources dataSources, ClientFeedDataSource dataSource, string id)
        {
            return FeedHelper.DeleteFeedItem(FeedDataSourceHelper.GetDataSource(dataSources, dataSource), id);
        }
    }
}
