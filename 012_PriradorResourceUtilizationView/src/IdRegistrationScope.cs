using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.ResourceUtilizationView
{
    /// <summary>
    /// Using-disposible wrapper which registers processing or a lazy item's id
    /// </summary>
    internal sealed class IdRegistrationScope : IDisposable
    {
        // Flag semafore
        private static bool _requestPorcessing;

        // Collection with id of lazy items
        private static Dictionary<int, object> _lazyItems = new Dictionary<int, object>();

        // Flag for enrance in action on Dispose call
        private bool _begin;

        // Save lady item's id
        private int _stateGuard;

        // True for a registered parameterless scope
        private bool _isGuard;

        /// <summary>
        /// Flag semafore
        /// </summary>
        public static bool IsActive
        {
            get
            {
                return _requestPorcessing;
            }

            private set
            {
                _requestPorcessing = value;
            }
        }

        /// <summary>
        /// Check lazyitem's id in collection _lazyItem
        /// </summary>
        /// <param name="key">Id for checking</param>
        /// <returns>Return true while id is in collection</returns>
        public static bool IsKeyRegistered(int key)
        {
            // Reads a static Dictionary with no lock, so the registry is meant for one thread.
            return _lazyItems.ContainsKey(key);
        }

        /// <summary>
        /// Constructor for IdRegistrationScope
        /// </summary>
        public IdRegistrationScope()
        {
            // Check haven't "processing request" flag
            if (!IsActive)
            {
                // The parameterless form acts as a process-wide guard. Only the scope opened while
                // no guard is active becomes registered.
                this.IsRegistered = true;
                _isGuard = true;
            }

            // Set "processing request" flag
            IsActive = true;
        }

        /// <summary>
        /// Add new lazy item
        /// </summary>
        /// <param name="key">Lazy item's id</param>
        public IdRegistrationScope(int key)
        {
            // Save state guard
            this.Key = key;

            // Check haven't current id in collection
            if (!_lazyItems.ContainsKey(key))
            {
                // Add new state guard
                _lazyItems.Add(key, null);
                // The keyed form registers only the first scope for a given key. A duplicate key
                // leaves IsRegistered false and does nothing on release.
                this.IsRegistered = true;
            }
        }

        /// <summary>
        /// Flag, control current processing request (start or finish)
        /// </summary>
        public bool IsRegistered
        {
            get
            {
                return _begin;
            }

            private set
            {
                _begin = value;
            }
        }

        /// <summary>
        /// Id of lazy item
        /// </summary>
        public int Key
        {
            get
            {
                return _stateGuard;
            }

            private set
            {
                _stateGuard = value;
            }
        }

        /// <summary>
        /// Unset flag _requestPorcessing and remove id of lazy item
        /// </summary>
        public void Release()
        {
            // If action isn't processing, do disposing
            if (this.IsRegistered)
            {
                // remove id of lazy item from collection
                if (this.Key > 0)
                {
                    // Keys of zero or below are never removed from the registry, even when they
                    // were added.
                    _lazyItems.Remove(this.Key);
                    this.Key = 0;
                }

                // Unset semofore
                if (_isGuard)
                {
                    IsActive = false;
                    _isGuard = false;
                }
                // Only the parameterless scope that set the shared IsActive flag clears it.
                this.IsRegistered = false;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Resource release function
        /// </summary>
        public void Dispose()
        {
            // Dispose action
            this.Release();
        }
        #endregion
    }
}
