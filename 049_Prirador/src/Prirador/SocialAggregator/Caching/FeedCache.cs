/*
 * Static facade over CacheHelper for feed data. It adds a "feed" prefix plus the current UI
 * culture to keys, so each language gets its own entries. All other members pass straight through,
 * with the shorter Insert overloads filling in no dependency and Normal priority.
 */
using System.Globalization;

namespace Prirador.SocialAggregator.Caching
{
    public sealed class FeedCache
    {
        private const string CachePrefix = "feed";

        public static string CreateCacheKey(params string[] keys)
        {
            // With UI culture "en-US", keys "x" and "y" give "feeden-US-x-y".
            return CacheHelper.CreateCacheKey(CachePrefix + CultureInfo.CurrentUICulture.Name, keys);
        }

        public static void Clear()
        {
            // Passes "feed" as a regex, so every cache key containing "feed" in any case is
            // removed, including keys not created through this class.
            CacheHelper.Clear(CachePrefix);
        }

        public static void RemoveByPattern(string pattern)
        {
            CacheHelper.RemoveByPattern(pattern);
        }

        public static void Remove(string key)
        {
            CacheHelper.Remove(key);
        }

        public static void Insert(string key, object obj, System.TimeSpan timespan)
        {
            Insert(key, obj, null, timespan);
        }

        public static void Insert(string key, object obj, System.TimeSpan timespan,
                                  System.Web.Caching.CacheItemPriority priority)
        {
            Insert(key, obj, null, timespan, priority);
        }

        public static void Insert(string key, object obj, System.Web.Caching.CacheDependency dep,
                                  System.TimeSpan timespan)
        {
            Insert(key, obj, dep, timespan, System.Web.Caching.CacheItemPriority.Normal);
        }

        public static void Insert(string key, object obj, System.Web.Caching.CacheDependency dep,
                                  System.TimeSpan timeframe, System.Web.Caching.CacheItemPriority priority)
        {
            CacheHelper.Insert(key, obj, dep, timeframe, priority);
        }

        public static object Get(string key)
        {
            return CacheHelper.Get(key);
        }

        public static object GetLock(string key)
        {
            // Returns the same per-key lock object as CacheHelper.GetLock, so callers can
            // serialize the rebuilding of one feed entry.
            return CacheHelper.GetLock(key);
        }
    }
}
