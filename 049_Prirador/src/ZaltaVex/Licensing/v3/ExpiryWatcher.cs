/*
 * Polls a TimeLimit on a background thread and raises TimeExpired once its elapsed seconds exceed
 * the allowed seconds, after which the thread ends. Polling starts in the constructor, waits until
 * the limit has run its tests, and locks the limit object around each check. Domain-unload and
 * process-exit handlers also call GetSecondsElapsed while the limit is unlicensed; the
 * process-exit handler also requires that tests have run.
 */
using System;
using System.Linq;
using System.Threading;

namespace ZaltaVex.Licensing.v3 {
	sealed class ExpiryWatcher {
		Thread _thread;
		bool _stop;
		ZaltaVex.Licensing.v3.TimeLimit _limit;

		public event EventHandler TimeExpired;
		void OnTimeExpired(EventArgs e) {
			if (TimeExpired != null)
				TimeExpired(this, e);
		}

		internal ExpiryWatcher(ZaltaVex.Licensing.v3.TimeLimit limit) {
			_limit = limit;
			_thread = new Thread(LimitTesterLogic);
			// As a background thread it does not keep the process alive.
			_thread.IsBackground = true;
			_thread.Start();
			AppDomain.CurrentDomain.DomainUnload += new EventHandler(CurrentDomain_DomainUnload);
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
		}

		void CurrentDomain_ProcessExit(object sender, EventArgs e) {
			if (!_limit.IsLicensed && _limit.HasRunTests)
				_limit.GetSecondsElapsed();
		}

		void CurrentDomain_DomainUnload(object sender, EventArgs e) {
			if (!_limit.IsLicensed)
				_limit.GetSecondsElapsed();
		}

		public ZaltaVex.Licensing.v3.TimeLimit Limit { get { return _limit; } }
		public TimeSpan RemainingTime {
			get {
				// OffsetSeconds mode returns the full allowance without reading elapsed time.
				// Otherwise the remainder is clamped at zero, e.g. 3600 allowed and 4000 elapsed
				// gives zero.
				if (_limit.TimeMode == TimeLimitMode.OffsetSeconds)
					return TimeSpan.FromSeconds(_limit.AllowedSeconds);

				return TimeSpan.FromSeconds(Math.Max(0, _limit.AllowedSeconds - _limit.GetSecondsElapsed()));
			}
		}
		public TimeSpan AllowedTime { get { return TimeSpan.FromSeconds(_limit.AllowedSeconds); } }
		public TimeSpan ElapsedTime { get { return TimeSpan.FromSeconds(_limit.GetSecondsElapsed()); } }

		private void LimitTesterLogic() {
			while (!_stop) {
				while (!_stop && !_limit.HasRunTests)
					Thread.Sleep(1000);

				if (!Monitor.TryEnter(_limit, 1000 * 60))
				{
					OnTimeExpired(EventArgs.Empty);
					continue;
				}

				try
				{
					int elapsed = _limit.GetSecondsElapsed();
					if (elapsed > _limit.AllowedSeconds) {
						OnTimeExpired(EventArgs.Empty);
						return;
					}
				} finally
				{
					Monitor.Exit(_limit);
				}

				// Limits under 600 minutes are checked every second, longer ones every minute.
				if (_limit.MinutesAllowed < 600)
					Thread.Sleep(1000);
				else
					Thread.Sleep(1000 * 60);
			}
		}

		internal void Stop() {
			if (ArgumentGuard.IsCallerTrusted()) _stop = true;
		}

		internal void SetLimit(ZaltaVex.Licensing.v3.TimeLimit limit) {
			_limit = limit;
		}
	}
}
