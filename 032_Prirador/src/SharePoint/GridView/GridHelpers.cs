namespace Prirador.SharePoint.GridView
{
    using System;
    using System.Linq;
    using System.Web;
    using Microsoft.SharePoint;

    /// <summary>Where the grid's data comes from (written from its callers).</summary>
    public enum GridDataSourceType
    {
        SharepointList,
        SQLTable
    }

    /// <summary>A web part's saved state (default paging, sort ...), kept per web and key in the web's property bag.</summary>
    internal static class StateManagerProvider
    {
        internal static void SetState(SPWeb web, string key, string value)
        {
            web.AllowUnsafeUpdates = true;
            web.Properties[key] = value;
            web.Properties.Update();
        }

        internal static void DeleteState(SPWeb web, string key)
        {
            web.Properties.Remove(key);
            web.Properties.Update();
        }

        /// <summary>Deletes every state of the key: the key itself and those that start with it.</summary>
        internal static void ClearState(SPWeb web, string key)
        {
            foreach (var name in web.Properties.Keys.Cast<string>().Where(k => k.StartsWith(key, StringComparison.Ordinal)).ToList())
                web.Properties.Remove(name);
            web.Properties.Update();
        }
    }

    /// <summary>Reads the states StateManagerProvider keeps.</summary>
    internal static class WebMetadataHelper
    {
        internal static string GetMetaValue(SPWeb web, string key) { return web.Properties[key] as string; }
    }

    /// <summary>A named value in the web's property bag.</summary>
    internal static class WebPropertyHelper
    {
        internal static void EnsureProperty(SPWeb web, string name)
        {
            if (!web.Properties.ContainsKey(name)) SetProperty(web, name, string.Empty);
        }

        internal static void SetProperty(SPWeb web, string name, string value)
        {
            web.AllowUnsafeUpdates = true;
            web.Properties[name] = value;
            web.Properties.Update();
        }
    }

    /// <summary>Values kept in the application cache.</summary>
    internal static class PriradorCache
    {
        internal static object GetCacheValue(string key) { return HttpRuntime.Cache[key]; }
        internal static void SetCacheValue(string key, object value) { HttpRuntime.Cache.Insert(key, value); }
    }
}
