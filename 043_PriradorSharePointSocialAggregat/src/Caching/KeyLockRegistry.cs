/*
 * Keeps a process-wide map from cache key to KeyLock, guarded by a ReaderWriterLockSlim. Find
 * takes only a read lock. GetSyncRoot and Remove take an upgradeable read lock and move to a write
 * lock only when they change the map. Because upgradeable mode admits one holder at a time, their
 * check-then-change steps cannot interleave, while plain readers keep running until a write
 * begins. GetSyncRoot returns the same object for a key on every call until Remove drops the
 * entry.
 */
using System.Collections.Generic;
using System.Threading;

namespace Prirador.SharePoint.SocialAggregator.Caching
{
    internal class KeyLockRegistry
    {
        private static readonly Dictionary<string, KeyLock> locks;

        private static readonly ReaderWriterLockSlim registryLock;

        static KeyLockRegistry()
        {
            registryLock = new ReaderWriterLockSlim();
            locks = new Dictionary<string, KeyLock>();
        }

        /// <summary>
        /// Takes no lock of its own, so it must only be called while the registry lock is held.
        /// </summary>
        public static bool Contains(string key)
        {
            return locks.ContainsKey(key);
        }

        public static KeyLock Find(string key)
        {
            registryLock.EnterReadLock();
            try
            {
                if (Contains(key))
                {
                    return locks[key];
                }
            }
            finally
            {
                registryLock.ExitReadLock();
            }
            return null;
        }

        public static object GetSyncRoot(string key)
        {
            KeyLock keyLock = null;
            // Only one thread at a time can hold the upgradeable lock, so two callers cannot both
            // see the key missing and both Add it, which would throw on the duplicate key.
            registryLock.EnterUpgradeableReadLock();
            try
            {
                if (Contains(key))
                {
                    keyLock = locks[key];
                }
                else
                {
                    keyLock = new KeyLock();
                    registryLock.EnterWriteLock();
                    try
                    {
                        locks.Add(key, keyLock);
                    }
                    finally
                    {
                        registryLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                registryLock.ExitUpgradeableReadLock();
            }
            // Once Remove has dropped the key, the next call creates a fresh object, which does
            // not exclude a thread still holding the previous one.
            return keyLock.SyncRoot;
        }

        public static void Remove(string key)
        {
            registryLock.EnterUpgradeableReadLock();
            try
            {
                if (Contains(key))
                {
                    registryLock.EnterWriteLock();
                    try
                    {
                        locks.Remove(key);
                    }
                    finally
                    {
                        registryLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                registryLock.ExitUpgradeableReadLock();
            }
        }
    }
}
