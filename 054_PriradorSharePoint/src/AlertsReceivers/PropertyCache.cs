using System.Collections.Concurrent;

namespace Prirador.SharePoint.AlertsReceivers
{
    /// <summary>Values kept for the life of the process (RecHelper.IsMOSS caches its answer here); written from its callers.</summary>
    public class PropertyCache
    {
        private readonly ConcurrentDictionary<string, object> values = new ConcurrentDictionary<string, object>();

        public static PropertyCache Instance { get; } = new PropertyCache();

        public object GetProperty(string name)
        {
            object value;
            return values.TryGetValue(name, out value) ? value : null;
        }

        public void SetProperty(string name, object value)
        {
            values[name] = value;
        }
    }
}
