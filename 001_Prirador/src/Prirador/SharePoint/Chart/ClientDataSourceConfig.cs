/*
 * Serializable configuration objects for data sources. ClientDataSourceConfig carries a storage
 * id, web id, page URL, localization text and a list of ClientDataSourceSetting entries. Each
 * entry has an id, name, read-only flag and string parameters, and can write itself out as JSON.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.Chart
{
    [Serializable]
    [TypeConverter(typeof(ClientDSConfigConverter))]
    public class ClientDataSourceConfig
    {
        private Guid _StorageId = Guid.Empty;
        /// <summary>
        /// DataSources is a public field with no initializer, so it is null until assigned; the
        /// attribute names the converter applied to it.
        /// </summary>
        [TypeConverter(typeof(ClientDSSConverter))]
        public IList<ClientDataSourceSetting> DataSources;

        private string _WebId = string.Empty;
        private string _PageUrl = string.Empty;
        private string _localization = string.Empty;

        public Guid StorageId
        {
            get { return _StorageId; }
            set { _StorageId = value; }
        }
        public string WebId
        {
            get { return _WebId; }
            set { _WebId = value; }
        }
        public string PageUrl
        {
            get { return _PageUrl; }
            set { _PageUrl = value; }
        }
        public string Localization
        {
            get { return _localization; }
            set { _localization = value; }
        }
    }

    [Serializable]
    public class ClientDataSourceSetting
    {
        public Guid ID = Guid.Empty;
        public string Name = string.Empty;
        public bool IsReadOnly = false;

        /// <summary>
        /// Starts as an empty dictionary, so a new instance never has null parameters.
        /// </summary>
        public IDictionary<string, string> DataSourceParams = new Dictionary<string, string>();

        public string Serialize()
        {
            // JavaScriptSerializer writes the public fields to JSON, with the parameter dictionary
            // written as a JSON object.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(this);
        }
        public static DataSourceSetting Deserialize(string code)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Deserialize<DataSourceSetting>(code);
        }
    }
}
