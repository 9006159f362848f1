using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.SocialAggregator.Dto;

namespace Prirador.SharePoint.SocialAggregator
{
    /// <summary>
    /// Provides access to data source of the target web part instance
    /// </summary>
    public class FeedDataSourceHelper
    {
        /// <summary>
        /// Gets data source for the specified web part
        /// </summary>
        /// <param name="sources"></param>
        /// <returns>Data source of specified webpart, or default if error occurs</returns>
        public static FeedDataSources GetDataSources(ClientFeedDataSources sources)
        {
            SocialAggregatorWebPart webPart = GetWebpart(sources);
            if (webPart == null)
            {
                return new FeedDataSources();
            }
            return webPart.DataSources;
        }

        /// <summary>
        /// Gets the web part specified by parameter
        /// </summary>
        /// <param name="source">Client data sources that identify the web part</param>
        /// <returns>Webpart with specified identifier, or null if such web part can not be found</returns>
        private static SocialAggregatorWebPart GetWebpart(ClientFeedDataSources source)
        {
            if (source == null || string.IsNullOrEmpty(source.WebId))
            {
                return null;
            }

            SocialAggregatorWebPart webpart = null;
            using (SPSite site = new SPSite(source.AsmxPath))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPLimitedWebPartManager man =
                        web.GetLimitedWebPartManager(source.PageUrl,PersonalizationScope.User);

                    if (man != null) webpart = man.WebParts[source.StorageId] as SocialAggregatorWebPart;
                    if(man == null || webpart == null)
                    {
                        if (man != null)
                        {
                            man.Web.Dispose();
                            man.Dispose();
                        }
                        man = web.GetLimitedWebPartManager(source.PageUrl, PersonalizationScope.Shared);
                        webpart = man.WebParts[source.StorageId] as SocialAggregatorWebPart;
                    }
                    man.Web.Dispose();
                    man.Dispose();
                }
            }
            return webpart;
        }

        public static FeedConfig GetConfig(ClientFeedDataSources sources)
        {
            FeedConfig config = new FeedConfig();
            config.ClientId = sources.ClientId;
            //The parameter is false only if all data sources are readonly.
            bool isEnabled = true;
            foreach(ClientFeedDataSource source in sources.DataSource)
            {
                if(!(source.IsReadOnly))
                {
                    isEnabled = false;
                    break;
                }
            }
            config.Params.Add(new FeedConfigParam(Constants.EnabledProperty, (!isEnabled).ToString()));
            return config;
        }

        public static FeedDataSource GetDataSource(ClientFeedDataSources sources, ClientFeedDataSource source)
        {
            FeedDataSources destionationSources = FeedDataSourceHelper.GetDataSources(sources);            
            if (destionationSources != null && destionationSources.DataSource!= null)
            {
                //Searching for the specified data source
                foreach (FeedDataSource destinationSource in destionationSources.DataSource)
                {
                    if (destinationSource.ID.Equals(source.ID))
                    {
                        return destinationSource;
                    }
                }
            }
            return null;
        } 

        /// <summary>
        /// Creates new FeedDataSources with default settings
        /// </summary>
        /// <returns>New instance of the FeedDataSources</returns>
        public static FeedDataSources GetSampleDataSources()
        {
            FeedDataSources dataSources = new FeedDataSources();
            //Setting the aggregation parameters
            dataSources.DisplayMax = 10;            

            List<FeedDataSource> sourceList = new List<FeedDataSource>();
            return dataSources;
        }

        private static FeedDataSource GetSampleDataSource(string name)
        {
            FeedDataSource source = new FeedDataSource();
            source.Name = name;
            source.DataSourceType = DataSourceListType.Twitter.ToString();
            //Setting up twitter user options
            source.DataSourceParams.Add(Constants.ScreenNameProperty, name);
            //The source is readonly, it's no no needed for delete button        
            source.IsReadOnly = true;
            source.DisplayMin = 4;
            source.DisplayMax = 20;
            return source;
        }

        /// <summary>
        /// This method returs client safe FeedDataSource reduced with some non safe parameters
        /// like facebook account or RSS Url (for security requirements)
        /// </summary>
        /// <param name="sources"></param>
        /// <returns></returns>
        public static ClientFeedDataSources GetClientDataSources(FeedDataSources sources)
        {
            ClientFeedDataSources dataSources = new ClientFeedDataSources();
            if (sources == null) return dataSources;
            dataSources.DisplayMax = sources.DisplayMax;
            dataSources.PageUrl = sources.PageUrl;
            dataSources.StorageId = sources.StorageId;
            dataSources.WebId = sources.WebId;
            dataSources.AsmxPath = sources.AsmxPath;
            dataSources.DisplayMode = sources.DisplayMode;
            dataSources.MessageLengthMax = sources.MessageLengthMax;
            dataSources.UserDomain = sources.UserDomain;
            dataSources.UserName = sources.UserName;

            List<ClientFeedDataSource> clientSourceList = new List<ClientFeedDataSource>();
            if (sources.DataSource != null)
            {
                foreach (FeedDataSource source in sources.DataSource)
                {
                    clientSourceList.Add(GetClientDataSource(source));
                }
            }
            dataSources.DataSource = clientSourceList.ToArray();
            return dataSources;
        }

        public static ClientFeedDataSource GetClientDataSource(FeedDataSource source)
        {
            ClientFeedDataSource clientSource = new ClientFeedDataSource();
            clientSource.ID = source.ID;
            clientSource.IsReadOnly = source.IsReadOnly;
            clientSource.DataSourceType = source.DataSourceType;
            clientSource.Name = source.Name;
            clientSource.Weight = source.Weight;

            //Foreach all source params and copy non sensitive (not starting with '_')
            foreach (string key in source.DataSourceParams.Keys)
            {
                if (!key.StartsWith("_"))
                    clientSource.DataSourceParams.Add(key, source.DataSourceParams[key]);
            }
            return clientSource;
        }
    }
}
