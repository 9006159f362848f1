using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
using Microsoft.SharePoint;
using Prirador.SharePoint.AlertsReceivers;

namespace Prirador.SharePoint.AlertWebPart
{
    /// <summary>A subscription's settings kept in its item property bag; written from its callers.</summary>
    public static class Helpers
    {
        public static T GetItemProp<T>(this SPListItem item, string name)
        {
            var value = item.Properties[name];
            return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static void SetItemProp<T>(this SPListItem item, string name, T value, bool update)
        {
            item.Properties[name] = value;
            if (update) item.SystemUpdate(false);
        }

        /// <summary>Puts the save time into the subscription's run log (the JSON the send job keeps).</summary>
        public static void SetLastSave(this SPListItem item, bool update)
        {
            var serializer = new JavaScriptSerializer();
            var log = serializer.Deserialize<Dictionary<string, object>>(item.GetItemProp<string>(ConfigList.AlertLogInfoPropName) ?? "{}");
            log["LastSave"] = DateTime.Now.ToString();
            item.SetItemProp(ConfigList.AlertLogInfoPropName, serializer.Serialize(log), update);
        }
    }
}
