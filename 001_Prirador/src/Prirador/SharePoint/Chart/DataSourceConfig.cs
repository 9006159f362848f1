/*
 * Serializable data-source configuration with a JSON round trip through JavaScriptSerializer.
 * DataSourceConfig wraps a list of DataSourceSetting entries, and ChartProperties pairs such a
 * config with a dictionary of string properties. Serialize and Deserialize mirror each other, so
 * any public field added to these types is written and read back under its own name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.Chart
{
    [Serializable]
    [TypeConverter(typeof(DataSourceConfigConverter))]
    public class DataSourceConfig
    {
        /// <summary>
        /// Null until assigned or deserialized; serializing while it is null writes a JSON null.
        /// </summary>
        public IList<DataSourceSetting> DataSources;

        public string Serialize()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(this);
        }
        public static DataSourceConfig Deserialize(string code)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Deserialize<DataSourceConfig>(code);
        }
    }

    public class ChartProperties
    {
        private DataSourceConfig _dsc;
        private Dictionary<string, string> _wpps;

        public DataSourceConfig DataSourceSettings
        {
            get { return _dsc; }
            set { _dsc = value; }
        }
        public Dictionary<string, string> WebPartProperties
        {
            get { return _wpps; }
            set { _wpps = value; }
        }
    }

    [Serializable]
    public class DataSourceSetting
    {
        /// <summary>
        /// Each new instance gets a fresh Guid. Deserialize creates the object before filling it,
        /// so JSON without an ID keeps the newly generated one.
        /// </summary>
        public Guid ID = Guid.NewGuid();
        public string Name = string.Empty;
        public string DataSourceType = string.Empty;
        public int Weight = 0;
        public bool IsReadOnly = false;

        public IDictionary<string, string> DataSourceParams = new Dictionary<string, string>();

        public string Serialize()
        {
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
