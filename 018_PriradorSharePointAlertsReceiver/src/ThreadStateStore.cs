using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Prirador.SharePoint.AlertsReceivers
{
    /// <summary>
    /// Provide really light weight caching, useful for per-request / batch mode server side executions; 
    /// </summary>
    internal class ThreadStateStore
    {
        #region properties
        /// <summary>
        /// Get current cache state
        /// </summary>
        public static ThreadStateStore Instance
        {
            get
            {
                // The lock is not needed for isolation, since _state is per-thread; each thread
                // gets its own store.
                lock (typeof(ThreadStateStore))
                {
                    if (_state == null)
                    {
                        _state = new ThreadStateStore();
                        // Clear runs on a freshly made store, which is already empty.
                        _state.Clear();
                    }
                    return _state;
                }
            }
            // Setting null makes the next get create a fresh, empty store for this thread.
            set { _state = value; }
        }

        /// <summary>
        /// Gets the cache values manager.
        /// </summary>
        /// <value>The cache values.</value>
        protected Dictionary<string, StoreEntry> Store
        {
            get { return _cacheValues; }
            set { _cacheValues = value; }
        }
        #endregion

        #region private members
        /// <summary>
        /// ThreadStatic: each thread sees its own instance, so values set on one thread are not
        /// seen on another. Pooled threads keep old values until Clear is called.
        /// </summary>
        [ThreadStatic]
        private static ThreadStateStore _state;
        private Dictionary<string, StoreEntry> _cacheValues = new Dictionary<string, StoreEntry>();
        #endregion
        #region methods

        /// <summary>
        /// Clears the cache. This is a thread static object. For per-request / batch mode cache usage only.
        /// </summary>
        public void Clear()
        {
            Store.Clear();
        }

        /// <summary>
        /// Registers the specified item in current thread static cache
        /// </summary>
        /// <param name="objName">Name of the object.</param>
        /// <param name="objToCache">The obj to cache.</param>
        public void Set(string objName, object objToCache)
        {
            if (Store.ContainsKey(objName))
            {
                Store[objName] = new StoreEntry(objName, objToCache);
            }
            else
            {
                Store.Add(objName, new StoreEntry(objName, objToCache));
            }
        }

        /// <summary>
        /// Gets the item identified by objName from current thread static cache
        /// </summary>
        /// <param name="objName">Name of the object.</param>
        public object Get(string objName)
        {
            if (!Store.ContainsKey(objName)) return null;

            return (Store[objName].Value);
        }
        #endregion

        #region classes
        /// <summary>
        /// Object representing cached value.
        /// Wrapper to handle generic GetType() on target object and store together to 
        /// object key and value in Dictionary container.
        /// </summary>
        protected class StoreEntry
        {
            #region properties
            string
                _cachedObjectName = string.Empty;
            object
                _cachedObject;

            public string Key
            {
                get { return _cachedObjectName; }
                set { _cachedObjectName = value; }
            }

            public object Value
            {
                get { return _cachedObject; }
                set { _cachedObject = value; }
            }
            #endregion

            #region constructor
            public StoreEntry(string name, object toCache)
            {
                this._cachedObjectName = name;
                this._cachedObject = toCache;
            }
            #endregion
        }
        #endregion
    }
}
