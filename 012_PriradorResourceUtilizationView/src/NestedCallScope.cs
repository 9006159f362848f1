using System;

namespace Prirador.SharePoint.ResourceUtilizationView
{
    /// <summary>
    /// Using-disposible wrapper which marks a processing request
    /// </summary>
    internal sealed class NestedCallScope : IDisposable
    {
        // Flag semafore
        [ThreadStatic]
        private static bool  _requestPorcessing;

        // Save action, which should do when Dispose was called
        private EmptyEventHandler _action;

        // flag for control start and finish _requestPorcessing (!false flag should present for unset _requestPorcessing)
        private bool _begin;

        /// <summary>
        /// Flag semafore
        /// </summary>
        public static bool IsScopeActive
        {
            get
            {
                return _requestPorcessing;
            }

            private set
            {
                // The flag is ThreadStatic, so each thread tracks its own nesting.
                _requestPorcessing = value;
            }
        }

        /// <summary>
        /// Constructor for NestedCallScope
        /// </summary>
        /// <param name="action">Action which will do when Dispose will be call</param>
        public NestedCallScope(EmptyEventHandler action)
        {
            // Check haven't "processing request" flag
            if (!NestedCallScope.IsScopeActive)
            {
                // Only the first scope opened on this thread while no scope is active becomes the
                // owner. Nested scopes leave the flag and the action alone.
                this.IsOwner = true;
            }

            // Set "processing request" flag
            NestedCallScope.IsScopeActive = true;

            // Save "finsh proccesing" action
            _action = action;
        }

        /// <summary>
        /// Flag, control current processing request (start or finish)
        /// </summary>
        public bool IsOwner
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
        /// Unset flag _requestPorcessing and call action
        /// </summary>
        public void Complete()
        {
            // If action isn't processing, do disposing
            if (this.IsOwner)
            {
                // Unset semofore
                IsScopeActive = false;
                // Clearing ownership makes a second Complete or Dispose a no-op, so the action
                // runs at most once.
                this.IsOwner = false;

                // Call action
                if (_action != null)
                {
                    // The action runs after the flag is cleared, so a scope opened inside the
                    // action becomes a new owner.
                    _action();
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Resource release function
        /// </summary>
        public void Dispose()
        {
            // Dispose action
            this.Complete();
        }
        #endregion
    }
}
