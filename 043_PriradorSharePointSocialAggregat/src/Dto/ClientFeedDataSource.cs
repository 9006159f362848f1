/*
 * Client-side copy of one data source, built by FeedDataSourceHelper.GetClientDataSource, which
 * keeps only the parameters whose keys do not start with '_'.
 */
using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.SocialAggregator.Dto
{
    [Serializable]
    public class ClientFeedDataSource
    {
        public Guid ID = Guid.NewGuid();
        public string Name = string.Empty;
        public string DataSourceType = string.Empty;
        public int Weight;
        public bool IsReadOnly;
        public IDictionary<string, string> DataSourceParams = new Dictionary<string, string>();
    }
}
