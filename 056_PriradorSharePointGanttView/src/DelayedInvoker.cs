/*
 * Delays an Action and coalesces repeated requests. Each Invoke for the same delegate disposes the
 * pending one-shot timer and starts a new one, so only the last request runs once its delay
 * passes. A shared timer table links Invoke, OnTimer and CancelTimer, and a lock on that table
 * guards it. If Dispatcher is set, the callback is posted to it.
 */
namespace Prirador.SharePoint.GanttView
{ using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

    internal static class DelayedInvoker
    {
        private static System.Windows.Threading.Dispatcher dispatcher;
        public static System.Windows.Threading.Dispatcher Dispatcher
        { get { return dispatcher; } set { dispatcher = value; } }

        public static void Invoke(Action callback, int delay)
        {
            if (callback == null)
                throw new ArgumentNullException("callback");

            lock (timers)
            {
                CancelTimer(callback);
                try
                {
                    // Period -1 makes the timer fire once. For example, two calls 100 ms apart
                    // with delay 300 give a single run about 400 ms after the first. If creating
                    // the timer throws, the callback runs at once on the calling thread.
                    timers[callback] = new System.Threading.Timer(OnTimer, callback, delay, -1);
                }
                catch { callback.Invoke(); }
            }
        }

        private static void OnTimer(object state)
        {
            Action callback = (Action)state;
            lock (timers)
            {
                CancelTimer(callback);
                if (DelayedInvoker.Dispatcher != null)
                    DelayedInvoker.Dispatcher.BeginInvoke(callback);
                else
                    callback.Invoke();
            }
        }

        private static System.Collections.Generic.Dictionary<Action, System.Threading.Timer> timers = new System.Collections.Generic.Dictionary<Action, System.Threading.Timer>();

        /// <summary>
        /// Callers must hold the timers lock. Returns whether a pending timer was found, disposed
        /// and removed.
        /// </summary>
        private static bool CancelTimer(Action callback)
        {
            System.Threading.Timer timer;
            if (timers.TryGetValue(callback, out timer))
            {
                try { timer.Dispose(); }
                catch { }
                timers.Remove(callback);
                return true;
            }
            return false;
        }
    }
}
