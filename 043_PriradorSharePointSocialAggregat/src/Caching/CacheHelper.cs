/*
 * Wraps the ASP.NET cache with key building, regex-based removal, absolute-expiry inserts and
 * per-key lock objects. The static constructor uses the current request's cache when there is an
 * HTTP context and the runtime cache otherwise. Every Insert overload funnels into the
 * six-argument one, which stores only non-null objects. When a key already has an entry in
 * KeyLockRegistry, the insert attaches OnItemRemoved. That callback drops the key's lock once the
 * item expires, and GetLock is what creates such an entry in the first place.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Caching;

namespace Prirador.SharePoint.SocialAggregator.Caching
{
    public class CacheHelper
    {
        private static readonly Cache cache;

        static CacheHelper()
        {
            HttpContext context = HttpContext.Current;
            if (context != null)
            {
                cache = context.Cache;
                return;
            }
            cache = HttpRuntime.Cache;
        }

        /// <summary>
        /// Joins the prefix and each key with hyphens, so prefix "feed" with keys "a" and "b" gives
        /// "feed-a-b"; with no keys only the prefix comes back.
        /// </summary>
        public static string CreateCacheKey(string prefix, params string[] keys)
        {
            StringBuilder builder = new StringBuilder(prefix);
            foreach (string key in keys)
            {
                builder.Append("-");
                builder.Append(key);
            }
            return builder.ToString();
        }

        public static void Clear(string prefix)
        {
            RemoveByPattern(prefix);
        }

        /// <summary>
        /// The pattern is a regular expression matched case-insensitively anywhere in the key and
        /// is not anchored, so "feed" also matches a key such as "myfeed-x".
        /// </summary>
        public static void RemoveByPattern(string pattern)
        {
            IDictionaryEnumerator enumerator = cache.GetEnumerator();
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
            while (enumerator.MoveNext())
            {
                if (regex.IsMatch(enumerator.Key.ToString()))
                {
                    cache.Remove(enumerator.Key.ToString());
                }
            }
        }

        public static void Remove(string key)
        {
            cache.Remove(key);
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
            CacheItemRemovedCallback callback = null;
            // The callback is attached only if a lock for the key is registered at the moment of
            // insertion; a lock created later gets no callback for this item.
            if (KeyLockRegistry.Find(key) != null)
            {
                callback = new CacheItemRemovedCallback(OnItemRemoved);
            }
            Insert(key, obj, dep, timeframe, priority, callback);
        }

        public static void Insert(string key, object obj, CacheDependency dep, TimeSpan timeframe, CacheItemPriority priority, CacheItemRemovedCallback callback)
        {
            // A null obj stores nothing and leaves any existing entry under that key untouched.
            if (obj != null)
            {
                // Expiry is absolute: an item inserted with a five-minute timeframe leaves five
                // minutes later however often it is read.
                cache.Insert(key, obj, dep, DateTime.Now.Add(timeframe), Cache.NoSlidingExpiration, priority, callback);
            }
        }

        public static object Get(string key)
        {
            // Yields null when the key was never stored or has already been evicted.
            return cache[key];
        }

        public static object GetLock(string key)
        {
            return KeyLockRegistry.GetSyncRoot(key);
        }

        internal static void OnItemRemoved(string key, object value, CacheItemRemovedReason reason)
        {
            // Only expiry drops the lock; explicit removal, memory pressure or a dependency change
            // keep the registry entry.
            if (reason == CacheItemRemovedReason.Expired)
            {
                KeyLock keyLock = KeyLockRegistry.Find(key);
                if (keyLock != null)
                {
                    // Taking the key's own lock first makes the removal wait until any thread
                    // currently holding that lock releases it.
                    lock (keyLock.SyncRoot)
                    {
                        KeyLockRegistry.Remove(key);
                    }
                }
            }
        }
    }
}
