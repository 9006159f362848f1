/*
 * Wraps the ASP.NET application cache (HttpRuntime.Cache) with a global on/off switch and keys
 * prefixed by "category". Inserts use an absolute expiry and are skipped when caching is off or
 * the value is null, and reads return null while caching is off. Removal matches keys against a
 * case-insensitive regular expression, so clearing can reach any matching key in the shared cache.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Caching;

namespace Prirador.SharePoint.PivotView
{
    /// <summary>
    /// Summary description for Cache
    /// </summary>
    public static class CategoryCache
    {
        const string category = "category";

        static readonly Cache cache;
        /// <summary>
        /// Static state shared by every request in the application domain; changing IsEnabled or
        /// Timeout affects all callers.
        /// </summary>
        static bool isEnabledCacheC;
        static TimeSpan timeoutC;

        public static bool IsEnabled
        {
            get { return isEnabledCacheC; }
            set { isEnabledCacheC = value; }
        }

        public static TimeSpan Timeout
        {
            get { return timeoutC; }
            set { timeoutC = value; }
        }

        static CategoryCache()
        {
            IsEnabled = true;
            // Sets the default timeout to 20 hours; the four-argument TimeSpan constructor takes
            // days, hours, minutes and seconds.
            Timeout = new TimeSpan(0, 20, 0, 0);
            cache = HttpRuntime.Cache;
        }

        /// <summary>
        /// Joins the prefix and each part with "-": ("a", "b") gives "category-a-b", and no parts
        /// gives "category".
        /// </summary>
        public static string CreateCacheKey(params string[] keys)
        {
            var key = new StringBuilder(category);
            foreach (string s in keys)
            {
                key.Append("-");
                key.Append(s);
            }
            return key.ToString();
        }

        public static void Clear() // clear all
        {
            // Removes every key containing "category" in any letter case, not only the keys made
            // by CreateCacheKey.
            RemoveByPattern(category);
        }

        public static void ClearByKey(string key)
        {
            // The key is used as a regular expression, so characters such as '.' or '*' act as
            // pattern syntax. For example, "-a" removes "category-a-b" and also "category-ab".
            RemoveByPattern("-" + key);
        }

        public static void RemoveByPattern(string pattern)
        {
            IDictionaryEnumerator c = cache.GetEnumerator();

            // IsMatch searches anywhere in the key, so the pattern need not match the whole key.
            var r = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

            while (c.MoveNext())
            {
                if (r.IsMatch(c.Key.ToString()))
                {
                    cache.Remove(c.Key.ToString());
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

        /// <summary>
        /// Does nothing while caching is off or obj is null. Otherwise the expiry is absolute: now
        /// plus timeframe, e.g. 30 minutes after insertion, with no sliding renewal on access.
        /// </summary>
        public static void Insert(string key, object obj, CacheDependency dep, TimeSpan timeframe, CacheItemPriority priority)
        {
            if (!IsEnabled) return;

            if (obj != null)
            {
                cache.Insert(key,
                             obj,
                             dep,
                             DateTime.Now.Add(timeframe),
                             Cache.NoSlidingExpiration,
                             priority,
                             null);
            }
        }

        public static object Get(string key)
        {
            // Returns null while caching is off, even if an entry is still stored.
            if (!IsEnabled) return null;

            return cache[key];
        }
    }
}
