/*
 * Tracks, per thread through a ThreadStatic flag, a region that code may enter again while it is
 * open. Only a scope created while the flag is clear becomes outermost. Only that scope's exit
 * clears the flag and runs its handler; inner scopes exit with no effect.
 */
namespace Prirador.SharePoint.ResourceUtilizationView
{
    using System;

    internal sealed class ReentrancyScope : IDisposable
    {
        [ThreadStatic]
        private static bool threadActive;
        private EmptyEventHandler exitHandler;
        private bool isOutermost;

        public static bool IsActive
        {
            get
            {
                return threadActive;
            }
            private set
            {
                threadActive = value;
            }
        }

        public ReentrancyScope(EmptyEventHandler onExit)
        {
            if (!IsActive)
            {
                this.IsOutermost = true;
            }
            IsActive = true;
            this.exitHandler = onExit;
        }

        public bool IsOutermost
        {
            get
            {
                return this.isOutermost;
            }
            private set
            {
                this.isOutermost = value;
            }
        }

        public void ExitScope()
        {
            if (this.IsOutermost)
            {
                // The flag and IsOutermost are cleared before the handler runs, so a second
                // ExitScope or Dispose does nothing. The handler can also open a new outermost
                // scope.
                IsActive = false;
                this.IsOutermost = false;
                if (this.exitHandler != null)
                {
                    this.exitHandler();
                }
            }
        }

        public void Dispose()
        {
            this.ExitScope();
        }
    }
}
