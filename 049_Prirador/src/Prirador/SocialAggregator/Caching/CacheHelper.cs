/*
 * Wraps the ASP.NET cache with absolute-expiration inserts, key building and regex-based removal,
 * and keeps a separate table of per-key lock objects. Callers get a key's lock from GetLock, which
 * LockedCache creates on demand under a reader-writer lock. After that, any Insert for the same
 * key attaches OnCacheItemRemoved, which drops the lock entry when the cached item expires. Keys
 * that never had a lock requested are cached without a callback. All state is static and shared
 * across requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Caching;

namespace Prirador.SocialAggregator.Caching
{
    /// <summary>
    /// Holds one object used only as a monitor for a cache key; a separate instance per key lets
    /// unrelated keys be locked independently.
    /// </summary>
    internal class LockHolder
    {
        private readonly object syncRoot;

        internal LockHolder()
        {
            this.syncRoot = new object();
        }

        public object SyncRoot
        {
            get { return this.syncRoot; }
        }
    }

    internal class LockedCache
    {
        /// <summary>
        /// Maps cache keys to their lock holders; every read or change below goes through RWLock.
        /// </summary>
        private static readonly Dictionary<string, LockHolder> Slots;
        private static readonly ReaderWriterLockSlim RWLock;

        static LockedCache()
        {
            RWLock = new ReaderWriterLockSlim();
            Slots = new Dictionary<string, LockHolder>();
        }

        /// <summary>
        /// Takes no lock itself; FindEntry, GetOrCreateLock and RemoveEntry call it while already
        /// holding RWLock.
        /// </summary>
        public static bool ContainsKey(string key)
        {
            return Slots.ContainsKey(key);
        }

        /// <summary>
        /// Returns the holder for the key, or null if none has been created or it was removed on
        /// expiry.
        /// </summary>
        public static LockHolder FindEntry(string key)
        {
            RWLock.EnterReadLock();
            try
            {
                if (ContainsKey(key))
                {
                    return Slots[key];
                }
            }
            finally
            {
                RWLock.ExitReadLock();
            }
            return null;
        }

        public static object GetOrCreateLock(string key)
        {
            LockHolder descriptor = null;
            // Only one thread at a time can hold the upgradeable lock, so the check and the Add
            // below act as one step. Two callers for a new key therefore get the same holder
            // instead of a duplicate-key exception.
            RWLock.EnterUpgradeableReadLock();
            try
            {
                if (!ContainsKey(key))
                {
                    descriptor = new LockHolder();
                    // Upgrading to the write lock waits for ordinary readers in FindEntry to leave
                    // before the dictionary changes.
                    RWLock.EnterWriteLock();
                    try
                    {
                        Slots.Add(key, descriptor);
                    }
                    finally
                    {
                        RWLock.ExitWriteLock();
                    }
                }
                else
                {
                    descriptor = Slots[key];
                }
            }
            finally
            {
                RWLock.ExitUpgradeableReadLock();
            }
            return descriptor.SyncRoot;
        }

        public static void RemoveEntry(string key)
        {
            // Same upgradeable-then-write pattern as GetOrCreateLock; a missing key is ignored.
            RWLock.EnterUpgradeableReadLock();
            try
            {
                if (ContainsKey(key))
                {
                    RWLock.EnterWriteLock();
                    try
                    {
                        Slots.Remove(key);
                    }
                    finally
                    {
                        RWLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                RWLock.ExitUpgradeableReadLock();
            }
        }
    }

    public class CacheHelper
    {
        private static readonly Cache cache;

        /// <summary>
        /// Falls back to HttpRuntime.Cache when there is no current request, e.g. when the class is
        /// first used from a background thread.
        /// </summary>
        static CacheHelper()
        {
            HttpContext ctx = HttpContext.Current;
            if (ctx != null)
            {
                cache = ctx.Cache;
            }
            else
            {
                cache = HttpRuntime.Cache;
            }
        }

        /// <summary>
        /// Joins prefix and keys with hyphens: prefix "feed" with keys "a" and "b" gives
        /// "feed-a-b"; with no keys the prefix alone is returned.
        /// </summary>
        public static string CreateCacheKey(string prefix, params string[] keys)
        {
            StringBuilder key = new StringBuilder(prefix);
            foreach (string s in keys)
            {
                key.Append("-");
                key.Append(s);
            }
            return key.ToString();
        }

        /// <summary>
        /// The prefix is used as a regular expression, so any key containing it anywhere is
        /// removed, not only keys that start with it.
        /// </summary>
        public static void Clear(string prefix)
        {
            RemoveByPattern(prefix);
        }

        public static void RemoveByPattern(string pattern)
        {
            IDictionaryEnumerator enumerator = cache.GetEnumerator();
            // Matching ignores case and is not anchored, and characters such as "." in the pattern
            // keep their regex meaning.
            Regex regex = new Regex(pattern,
              RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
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
            CacheHelper.Insert(key, obj, null, timespan);
        }

        public static void Insert(string key, object obj, TimeSpan timespan,
                                  CacheItemPriority priority)
        {
            CacheHelper.Insert(key, obj, null, timespan, priority);
        }

        public static void Insert(string key, object obj, CacheDependency dep,
                                  TimeSpan timespan)
        {
            CacheHelper.Insert(key, obj, dep, timespan, CacheItemPriority.Normal);
        }

        public static void Insert(string key, object obj, CacheDependency dep,
                                  TimeSpan timeframe, CacheItemPriority priority)
        {
            CacheItemRemovedCallback callback = null;
            // The removal callback is attached only if GetLock was already called for this key,
            // which ties the lock entry's lifetime to this cached item.
            if (LockedCache.FindEntry(key) != null)
            {
                callback = new CacheItemRemovedCallback(OnCacheItemRemoved);
            }
            Insert(key, obj, dep, timeframe, priority, callback);
        }

        public static void Insert(string key, object obj, CacheDependency dep,
                                  TimeSpan timeframe, CacheItemPriority priority,
                                  CacheItemRemovedCallback callback)
        {
            // Don't need to insert empty object to _cache
            if (obj != null)
            {
                // Expiry is absolute, at the current local time plus the time span; 10 minutes
                // means 10 minutes after insert regardless of reads. Null objects are silently not
                // cached, so Get keeps returning null for that key.
                cache.Insert(key, obj, dep, DateTime.Now.Add(timeframe),
                         Cache.NoSlidingExpiration, priority, callback);
            }
        }

        public static object Get(string key)
        {
            // Returns null for missing or expired keys.
            return cache[key];
        }

        public static object GetLock(string key)
        {
            return LockedCache.GetOrCreateLock(key);
        }

        internal static void OnCacheItemRemoved(string key, object value,
                                             CacheItemRemovedReason reason)
        {
            // Only expiry drops the lock entry; explicit removal, replacement, dependency changes
            // or eviction under memory pressure leave it in the table.
            switch (reason)
            {
                case CacheItemRemovedReason.Expired:
                    {
                        LockHolder descriptor = LockedCache.FindEntry(key);
                        if (descriptor != null)
                        {
                            // Taking the key's lock first lets a thread that currently holds it
                            // finish before the entry is removed; later GetLock calls create a
                            // fresh holder.
                            lock (descriptor.SyncRoot)
                            {
                                LockedCache.RemoveEntry(key);
                            }
                        }
                        break;
                    }
            }
        }
    }
}
