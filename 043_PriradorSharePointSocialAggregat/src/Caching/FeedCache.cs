/*
 * Thin facade over CacheHelper for feed entries, with every method forwarding directly. Keys built
 * here start with "feed" plus the current UI culture name, so culture "en-US" with key "x" gives
 * "feeden-US-x" and each language caches its own copy. Clear removes every key that contains
 * "feed" anywhere, case-insensitively. Inserts go through CacheHelper's five-argument overload, so
 * the expiry callback that drops a key's lock is still attached.
 */
using System;
using System.Globalization;
using System.Web.Caching;

namespace Prirador.SharePoint.SocialAggregator.Caching
{
    public sealed class FeedCache
    {
        private const string CachePrefix = "feed";

        public static string CreateCacheKey(params string[] keys)
        {
            return CacheHelper.CreateCacheKey("feed" + CultureInfo.CurrentUICulture.Name, keys);
        }

        public static void Clear()
        {
            CacheHelper.Clear("feed");
        }

        public static void RemoveByPattern(string pattern)
        {
            CacheHelper.RemoveByPattern(pattern);
        }

        public static void Remove(string key)
        {
            CacheHelper.Remove(key);
        }

        public static void Insert(string key, object obj, TimeSpan timespan)
        {
            Insert(key, obj, null, timespan);
        }

        public static void Insert(string key, object obj, TimeSpan timespan, CacheItemPriority priority)
        {
            Insert(key, obj, null, timespan, priority);
        }

        public static void Insert(string key, object obj, CacheDependency dep, TimeSpan timespan)
        {
            Insert(key, obj, dep, timespan, CacheItemPriority.Normal);
        }

        public static void Insert(string key, object obj, CacheDependency dep, TimeSpan timeframe, CacheItemPriority priority)
        {
            CacheHelper.Insert(key, obj, dep, timeframe, priority);
        }

        public static object Get(string key)
        {
            return CacheHelper.Get(key);
        }

        public static object GetLock(string key)
        {
            return CacheHelper.GetLock(key);
        }
    }
}
