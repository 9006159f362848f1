/*
 * Watches a TimeLimit on a background thread and raises TimeExpired once the limit's elapsed
 * seconds pass MaxTime. The constructor starts the thread at once and hooks domain unload and
 * process exit, where the limit's elapsed seconds are read one last time. MonitorLoop waits until
 * the limit has started, then polls it while holding a lock on the limit object, so other code
 * holding that lock delays the check. Every read goes through the timeLimit field, so SetTimeLimit
 * swaps the limit for later polls and for the exit hooks.
 */
using LicenseContext = ZaltaVex.Licensing.v3.SecureLicenseContext;
using ExpirationHandler = ZaltaVex.Licensing.v3.CollectionEventHandler;
using ActivationHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using ActivationEventArgs = ZaltaVex.Licensing.v3.ChangeEventArgs;
using ChangedEventArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using LicenseValidator = ZaltaVex.Licensing.v3.SecureLicenseManager;
using ExtensionForm = ZaltaVex.Licensing.v3.AsyncValidationRequest;
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Net.Sockets;
    using System.Threading;
    using System.Windows.Forms;

    public sealed class TimeLimitMonitor
    {
        private Thread monitorThread;
        private bool stopRequested;
        private EventHandler timeExpiredHandler;
        private TimeLimit timeLimit;

        /// <summary>
        /// Add and remove swap the delegate in a compare-exchange retry loop, so concurrent
        /// subscribers don't lose each other's handlers and no lock is taken.
        /// </summary>
        public event EventHandler TimeExpired
        {
            add
            {
                EventHandler handler2;
                EventHandler timeExpired = this.timeExpiredHandler;
                do
                {
                    handler2 = timeExpired;
                    EventHandler handler3 = (EventHandler) Delegate.Combine(handler2, value);
                    timeExpired = Interlocked.CompareExchange<EventHandler>(ref this.timeExpiredHandler, handler3, handler2);
                }
                while (timeExpired != handler2);
            }
            remove
            {
                EventHandler handler2;
                EventHandler timeExpired = this.timeExpiredHandler;
                do
                {
                    handler2 = timeExpired;
                    EventHandler handler3 = (EventHandler) Delegate.Remove(handler2, value);
                    timeExpired = Interlocked.CompareExchange<EventHandler>(ref this.timeExpiredHandler, handler3, handler2);
                }
                while (timeExpired != handler2);
            }
        }

        /// <summary>
        /// Called only from the monitor thread, so subscribers run on that background thread, not
        /// on a Windows Forms UI thread.
        /// </summary>
        private void OnTimeExpired(EventArgs e)
        {
            if (this.timeExpiredHandler != null)
            {
                this.timeExpiredHandler(this, e);
            }
        }

        internal TimeLimitMonitor(TimeLimit limit)
        {
            this.timeLimit = limit;
            this.monitorThread = new Thread(new ThreadStart(this.MonitorLoop));
            // Being a background thread, a running monitor never keeps the process alive.
            this.monitorThread.IsBackground = true;
            this.monitorThread.Start();
            AppDomain.CurrentDomain.DomainUnload += new EventHandler(this.OnDomainUnload);
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(this.OnProcessExit);
        }

        private void OnProcessExit(object sender, EventArgs e)
        {
            // The returned value is discarded; only the call's own effect on the limit matters.
            // Skipped when the limit is disposed or has never started.
            if (!this.timeLimit.IsDisposed && this.timeLimit.HasStarted)
            {
                this.timeLimit.GetElapsedSeconds();
            }
        }

        private void OnDomainUnload(object sender, EventArgs e)
        {
            if (!this.timeLimit.IsDisposed)
            {
                this.timeLimit.GetElapsedSeconds();
            }
        }

        public TimeLimit AssociatedLimit
        {
            get
            {
                return this.timeLimit;
            }
        }

        public TimeSpan RemainingTime
        {
            get
            {
                // For SpecificDate limits MaxTime is returned unchanged. Otherwise the result is
                // clamped at zero, e.g. MaxTime 3600 with 4000 elapsed gives 0, not -400 seconds.
                if (this.timeLimit.TimeLimitType == TimeLimitType.SpecificDate)
                {
                    return TimeSpan.FromSeconds((double) this.timeLimit.MaxTime);
                }
                return TimeSpan.FromSeconds((double) Math.Max(0, this.timeLimit.MaxTime - this.timeLimit.GetElapsedSeconds()));
            }
        }

        public TimeSpan TotalAllowedTime
        {
            get
            {
                return TimeSpan.FromSeconds((double) this.timeLimit.MaxTime);
            }
        }

        public TimeSpan ElapsedTime
        {
            get
            {
                return TimeSpan.FromSeconds((double) this.timeLimit.GetElapsedSeconds());
            }
        }

        private void MonitorLoop()
        {
            while (!this.stopRequested)
            {
                // Waits in 1-second steps until the limit starts; a stop request also ends this
                // wait.
                while (!this.stopRequested && !this.timeLimit.HasStarted)
                {
                    Thread.Sleep(0x3e8);
                }
                // Waits up to 60 seconds for the lock on the limit. If another holder keeps it
                // that long, expiry is raised anyway and the loop goes round again instead of
                // ending.
                if (!Monitor.TryEnter(this.timeLimit, 0xea60))
                {
                    this.OnTimeExpired(EventArgs.Empty);
                }
                else
                {
                    try
                    {
                        int num = this.timeLimit.GetElapsedSeconds();
                        // The test is strictly greater, so exactly MaxTime elapsed seconds doesn't
                        // expire. After firing, the thread returns, so this path raises
                        // TimeExpired at most once.
                        if (num > this.timeLimit.MaxTime)
                        {
                            this.OnTimeExpired(EventArgs.Empty);
                            return;
                        }
                    }
                    finally
                    {
                        Monitor.Exit(this.timeLimit);
                    }
                    // Polls every second while Time is under 600, otherwise every 60 seconds, so a
                    // stop or expiry can be noticed up to a minute late.
                    if (this.timeLimit.Time < 600)
                    {
                        Thread.Sleep(0x3e8);
                    }
                    else
                    {
                        Thread.Sleep(0xea60);
                    }
                }
            }
        }

        internal void Stop()
        {
            // The flag is set only when this check passes; the loop sees it at its next test,
            // after any sleep in progress.
            if (Check.CheckCalledByThisAssembly())
            {
                this.stopRequested = true;
            }
        }

        /// <summary>
        /// The thread isn't restarted: the running loop rereads the field, so later polls and lock
        /// attempts use the new limit.
        /// </summary>
        internal void SetTimeLimit(TimeLimit limit)
        {
            this.timeLimit = limit;
        }
    }
}
