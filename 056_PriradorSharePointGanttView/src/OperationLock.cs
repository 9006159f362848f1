/*
 * Marks operations as in progress, either through one global flag or through integer ids kept in a
 * static dictionary. Only the instance that actually took the flag or added the id becomes the
 * owner. Only the owner's ReleaseLock, which Dispose also runs, clears the claim, so nested using
 * blocks leave the outer claim in place.
 */
using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.GanttView
{
    sealed class OperationLock : IDisposable
    {
        static bool _hasLock;

        public static bool HasLock
        {
            get
            {
                return _hasLock;
            }

            private set
            {
                _hasLock = value;
            }
        }

        /// <summary>
        /// Global mode: whoever finds the flag clear owns it; later instances set it again but are
        /// not owners, so their release does nothing.
        /// </summary>
        public OperationLock()
        {
            if (!HasLock)
            {
                this.IsLockOwner = true;
            }
            HasLock = true;
            this._isGlobalLock = true;
        }

        /// <summary>
        /// Id mode: an instance is owner only when the id was not already present; a second
        /// instance with the same id gets IsLockOwner false.
        /// </summary>
        public OperationLock(int lockId)
        {
            this.LockId = lockId;
            this.IsLockOwner = AddLock(lockId);
        }

        /// <summary>
        /// Checks only the id dictionary, not the global flag.
        /// </summary>
        public static bool IsLocked(int lockId)
        {
            lock (_operationLockDictionary)
            {
                return _operationLockDictionary.ContainsKey(lockId);
            }
        }

        public bool IsLockOwner
        {
            get
            {
                return _isLockOwner;
            }

            private set
            {
                _isLockOwner = value;
            }
        }

        public int LockId
        {
            get
            {
                return this._lockId;
            }

            private set
            {
                this._lockId = value;
            }
        }

        public static bool AddLock(int lockId)
        {
            lock (_operationLockDictionary)
            {
                if (!_operationLockDictionary.ContainsKey(lockId))
                {
                    _operationLockDictionary.Add(lockId, null);
                    return true;
                }
                return false;
            }
        }

        public static bool RemoveLock(int lockId)
        {
            lock (_operationLockDictionary)
            {
                return _operationLockDictionary.Remove(lockId);
            }
        }

        /// <summary>
        /// Releasing twice does nothing the second time because ownership is dropped on the first
        /// call. Ids of zero or below are not removed by this step.
        /// </summary>
        public void ReleaseLock()
        {
            if (this.IsLockOwner)
            {
                if (this.LockId > 0)
                {
                    RemoveLock(this.LockId);
                    this.LockId = 0;
                }
                // Clears the global flag for global owners only.
                if (this._isGlobalLock)
                {
                    HasLock = false;
                }
                this.IsLockOwner = false;
            }
        }

        public void Dispose()
        {
            this.ReleaseLock();
        }

        /// <summary>
        /// Keys are the held ids and every value is null; every access locks this dictionary.
        /// </summary>
        static Dictionary<int, object> _operationLockDictionary = new Dictionary<int, object>();
        bool _isLockOwner;
        bool _isGlobalLock;
        int _lockId;
    }
}
