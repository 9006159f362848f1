/*
 * Holds bulk check-in settings, sets their defaults in the constructor, and converts them to and
 * from a string through ConfigSettingSerializer.
 */
namespace Prirador.SharePoint.BulkCheckIn.Configuration
{
    public class ConfigItem
    {
        public bool IsEnableCamlFilter { get; set; }

        public bool IsEnableFastSearch { get; set; }

        public int FastSearchResultLenght { get; set; }

        public string FastSearchSelectedFields { get; set; }

        public bool IsEnableTaxonomy { get; set; }

        public int LimitView { get; set; }

        public string DefaultFilter { get; set; }

        /// <summary>
        /// The defaults turn on the CAML filter, fast search and taxonomy, with a fast search
        /// length of 50 and a view limit of 100.
        /// </summary>
        public ConfigItem()
        {
            IsEnableCamlFilter = true;
            IsEnableFastSearch = true;
            FastSearchResultLenght = 50;
            FastSearchSelectedFields = string.Empty;
            IsEnableTaxonomy = true;
            LimitView = 100;
            DefaultFilter = System.Guid.Empty.ToString();
        }

        /// <summary>
        /// Passes the runtime type, so a derived instance is serialized as its own type.
        /// </summary>
        internal string Serialize()
        {
            var serializer = new ConfigSettingSerializer();
            return serializer.Serialize(this.GetType(), this);
        }

        /// <summary>
        /// The as cast yields null when the serializer returns anything other than a ConfigItem.
        /// </summary>
        internal static ConfigItem Deserialize(string logString)
        {
            var serializer = new ConfigSettingSerializer();
            return serializer.Deserialize(typeof(ConfigItem), logString) as ConfigItem;
        }
    }
}
