/*
 * Watches a TimeLimit on a background thread started by the constructor and raises TimeExpired
 * when it runs out. The thread polls every second until the limit has started. It then locks the
 * TimeLimit object to read the running time. When the running time exceeds MaxTime, the thread
 * raises the event and ends. If the lock cannot be taken within 60 seconds, the thread also raises
 * the event and keeps looping. When the domain unloads or the process exits, the running time is
 * read once more if the limit is not disposed.
 */
using System;
using System.Threading;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class TimeMonitor
	{
		public event EventHandler TimeExpired;

		void OnTimeExpired(EventArgs e)
		{
			if (TimeExpired != null)
				TimeExpired(this, e);
		}

		private Thread _monitorThread;
		private bool _stop = false;
		private TimeLimit _timeLimit;

		internal TimeMonitor(TimeLimit limit)
		{
			_timeLimit = limit;
			_monitorThread = new Thread(Monitor);
			_monitorThread.IsBackground = true;
			_monitorThread.Start();
			AppDomain.CurrentDomain.DomainUnload += new EventHandler(CurrentDomain_DomainUnload);
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
		}

		void CurrentDomain_ProcessExit(object sender, EventArgs e)
		{
			if (!_timeLimit.IsDisposed && _timeLimit.HasStarted)
				_timeLimit.GetRunningTime();
		}

		void CurrentDomain_DomainUnload(object sender, EventArgs e)
		{
			if (!_timeLimit.IsDisposed)
				_timeLimit.GetRunningTime();
		}

		public TimeLimit TimeLimit
		{
			get { return _timeLimit; }
		}

		public TimeSpan TimeRemaining
		{
			get
			{
				// For SpecificDate limits MaxTime is returned as-is. Otherwise the remaining time
				// is clamped, so MaxTime 3600 with 4000 seconds running gives zero.
				if (_timeLimit.TimeLimitType == TimeLimitType.SpecificDate)
					return TimeSpan.FromSeconds(_timeLimit.MaxTime);
				else
					return TimeSpan.FromSeconds(Math.Max(0, _timeLimit.MaxTime - _timeLimit.GetRunningTime()));
			}
		}

		public TimeSpan TotalTime
		{
			get { return TimeSpan.FromSeconds(_timeLimit.MaxTime); }
		}

		public TimeSpan RunningTime
		{
			get { return TimeSpan.FromSeconds(_timeLimit.GetRunningTime()); }
		}

		private void Monitor()
		{
			while (!_stop)
			{
				while (!_stop && !_timeLimit.HasStarted)
					Thread.Sleep(1000);

				if (!System.Threading.Monitor.TryEnter(_timeLimit, 60000))
					OnTimeExpired(EventArgs.Empty);
				else
				{
					try
					{
						int runningTime = _timeLimit.GetRunningTime();
						if (runningTime > _timeLimit.MaxTime)
						{
							OnTimeExpired(EventArgs.Empty);
							return;
						}
					}
					finally { System.Threading.Monitor.Exit(_timeLimit); }

					// Limits under 600 are rechecked every second and longer ones every minute, so
					// Stop or expiry can take up to a minute to be noticed.
					if (_timeLimit.Time < 600)
						Thread.Sleep(1000);
					else
						Thread.Sleep(60000);
				}
			}
		}

		internal void Stop()
		{
			// The flag is set only when the method that called Stop belongs to the same assembly
			// as Stop; otherwise the call does nothing.
			if (Check.CheckCalledByThisAssembly())
				_stop = true;
		}

		internal void Connect(TimeLimit timeLimit)
		{
			// The thread reads _timeLimit afresh on each pass, so a swapped limit is picked up on
			// the next check.
			_timeLimit = timeLimit;
		}
	}
}
