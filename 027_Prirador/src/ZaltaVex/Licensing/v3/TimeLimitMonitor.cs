using System;
using System.Threading;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// This class exposes properties for a <see cref="TimeLimit"/> and provides an event that notifies
	/// when a time limit expires.
	/// </summary>
	internal sealed class TimeLimitMonitor
	{
		Thread activationAlert;
		bool _canceled;

		/// <summary>
		/// Is called when the time limit expires.
		/// </summary>
		public event EventHandler TimeExpired;

		void OnExpired(EventArgs e)
		{
			if (this.TimeExpired != null)
				this.TimeExpired(this, e);
		}

		internal TimeLimitMonitor(TimeLimit limit)
		{
			this._timeLimit = limit;
			activationAlert = new Thread(new ThreadStart(ActivationChecker));
			activationAlert.IsBackground = true;
			activationAlert.Start();
			AppDomain.CurrentDomain.DomainUnload += new EventHandler(DomainUnloadTerminator);
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(ProcessExitTerminator);
		}

		void ProcessExitTerminator(object sender, EventArgs e)
		{
			if(!this.Limit.IsInvalid && this.Limit.HasStarted)
				this.Limit.GetElapsedSeconds();
		}

		void DomainUnloadTerminator(object sender, EventArgs e)
		{
			if(!this.Limit.IsInvalid && this.Limit.HasStarted)
				this.Limit.GetElapsedSeconds();
		}

		TimeLimit _timeLimit;

		/// <summary>
		/// Gets the <see cref="TimeLimit"/> that this component is monitoring.
		/// </summary>
		/// <value>The <see cref="TimeLimit"/> being observed.</value>
		public TimeLimit Limit
		{
			get
			{
				return _timeLimit;
			}
		}

		/// <summary>
		/// Gets the elapsed time remaining for the <see cref="TimeLimit"/> this object is monitoring.
		/// </summary>
		/// <value>the time remaining (<see cref="TimeLimit.RemainingSeconds"/> minus the elapsed time).</value>
		public TimeSpan RemainingTime
		{
			get
			{
				if(this.Limit.TimeLimitType == TimeLimitType.Absolute)
					return TimeSpan.FromSeconds(Limit.RemainingSeconds);
				return TimeSpan.FromSeconds(Math.Max(0, Limit.RemainingSeconds - Limit.GetElapsedSeconds()));
			}
		}

		public TimeSpan TotalTime
		{
			get
			{
				return TimeSpan.FromSeconds(_timeLimit.RemainingSeconds);
			}
		}

		public TimeSpan ElapsedTime
		{
			get
			{
				return TimeSpan.FromSeconds(_timeLimit.GetElapsedSeconds());
			}
		}

		void ActivationChecker()
		{
			while (!_canceled)
			{
				while (!_canceled && !Limit.HasStarted)
					Thread.Sleep(1000);

				if (!Monitor.TryEnter(Limit, 60000))
					OnExpired(EventArgs.Empty);
				else
				{
					try
					{
						int totalSeconds = Limit.GetElapsedSeconds();
						if (totalSeconds > Limit.RemainingSeconds)
						{
							this.OnExpired(EventArgs.Empty);
							return;
						}
					}

					finally
					{
						Monitor.Exit(Limit);
					}

					if (Limit.TimeAmount < 600)
						Thread.Sleep(1000);
					else
						Thread.Sleep(60000);
				}
			}
		}

		/// <summary>
		/// Stops the timer and releases the internal thread associated with this object.
		/// </summary>
		internal void Stop()
		{
			if (Environment2.IsDomainActive())
				_canceled = true;
		}

		internal void SetLimit(TimeLimit limit)
		{
			this._timeLimit = limit;
		}

	}
}
