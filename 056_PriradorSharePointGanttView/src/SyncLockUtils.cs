/*
 * Lets nested sections on one thread run a callback only when the outermost one ends. The first
 * instance on a thread finds the thread-static flag clear and becomes owner; inner instances only
 * set the flag again. Only the owner's ReleaseLock, which Dispose also runs, clears the flag and
 * calls the callback once.
 */
using System;

namespace Prirador.SharePoint.GanttView
{
    sealed class SyncLockUtils : IDisposable
    {
        /// <summary>
        /// Thread-static, so each thread has its own flag, starting false, and threads do not block
        /// each other.
        /// </summary>
        [ThreadStaticAttribute]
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

        public SyncLockUtils(EmptyEventHandler syncLockProcess)
        {
            if (!HasLock)
            {
                this.IsLockOwner = true;
            }
            HasLock = true;

            this._syncLockProcess = syncLockProcess;
        }

        public bool IsLockOwner
        {
            get
            {
                return this._isLockOwner;
            }

            private set
            {
                this._isLockOwner = value;
            }
        } 

        public void ReleaseLock()
        {
            if (this.IsLockOwner)
            {
                // The flag is cleared before the callback runs, so the callback can open a new
                // owning instance.
                HasLock = false;
                this.IsLockOwner = false;
                if (this._syncLockProcess != null)
                {
                    this._syncLockProcess();
                }
            }
        }

        public void Dispose()
        {
            this.ReleaseLock();
        }

        EmptyEventHandler _syncLockProcess;
        bool _isLockOwner;
    }
}
