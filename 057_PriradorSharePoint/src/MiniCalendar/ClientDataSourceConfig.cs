using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.MiniCalendar
{
    /// <summary>
    /// Hold configuration of multiple datasources
    /// </summary>
    [Serializable]
    public class ClientDataSourceConfig
    {
        public IList<ClientDataSourceSetting> DataSources;

        private Guid _StorageId = Guid.Empty;
        public Guid StorageId
        {
            get { return _StorageId; }
            set { _StorageId = value; }
        }

        /// <summary>
        /// Gets or sets web id.
        /// </summary>
        /// <value>The id of current web.</value>
        private string _WebId = string.Empty;
        public string WebId
        {
            get { return _WebId; }
            set { _WebId = value; }
        }

        /// <summary>
        /// Gets or sets web URL.
        /// </summary>
        /// <value>The URL of current web.</value>
        private string _PageUrl = string.Empty;
        public string PageUrl
        {
            get { return _PageUrl; }
            set { _PageUrl = value; }
        }

        private List<Guid> _hds = new List<Guid>();
        
        /// <summary>
        /// Ids of the data sources shown together. Order is kept, and the list is replaced whole by
        /// the setter.
        /// </summary>
        public List<Guid> DataSourceIds
        {
            get { return _hds; }
            set { _hds = value; }
        }
     
        private string _localization = string.Empty;
        public string Localization
        {
            get { return _localization; }
            set { _localization = value; }
        }

        private string _etf = string.Empty;
        public string ExtraFormat
        {
            get { return _etf; }
            set { _etf = value; }
        }
    }

    [Serializable]
    public class ClientDataSourceSetting
    {
        /// <summary>
        /// Get setting ID
        /// </summary>
        public Guid ID = Guid.Empty;
        /// <summary>
        /// Name of setting
        /// </summary>
        public string Name = string.Empty;
        /// <summary>
        /// Type of datasource
        /// </summary>
        public string DataSourceType = string.Empty;
        /// <summary>
        /// Guid of datasource list for the source of calendar events
        /// </summary>
        public Guid StorageId = Guid.Empty;
        /// <summary>
        /// URL that conntains current setting
        /// </summary>
        public string PageUrl = string.Empty;
        /// <summary>
        /// ID of source web
        /// </summary>
        public string WebId = string.Empty;
        /// <summary>
        /// Weight of setting
        /// </summary>
        public int Weight = 0;

        /// <summary>
        /// Setting dictionary of data source
        /// </summary>
        public IDictionary<string, string> DataSourceParams = new Dictionary<string, string>();
        /// <summary>
        /// Is setting read only
        /// </summary>
        public bool IsReadOnly = false;

        /// <summary>
        /// Uses JavaScriptSerializer, so only public fields and properties are written, with the
        /// dictionary as a JSON object.
        /// </summary>
        public string Serialize()
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            return jss.Serialize(this);
        }

        /// <summary>
        /// Reads the JSON into DataSourceSetting, not into this class. Members without a match in
        /// that type are ignored, and invalid JSON throws.
        /// </summary>
        public static DataSourceSetting Deserialize(string code)
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            return jss.Deserialize<DataSourceSetting>(code);
        }

    }
}
