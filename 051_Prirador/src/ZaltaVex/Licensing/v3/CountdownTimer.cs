/*
 * Tracks a countdown from construction time against the wall clock, reporting the milliseconds
 * left.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	sealed class CountdownTimer
	{
		DateTime StartTime;
		int TimeLeft;

		public CountdownTimer(int PeriodMilliseconds)
		{
			this.TimeLeft = PeriodMilliseconds;
			this.StartTime = DateTime.Now;
		}

		public bool IsElapsed
		{
			get { return (this.TimeLeft != -1) && (this.MillisecondsLeft == 0); }
		}

		public int MillisecondsLeft
		{
			get
			{
				// A period of -1 means no limit: this returns -1 and IsElapsed stays false.
				// Otherwise the result is clamped at zero.
				if (this.TimeLeft == -1) return -1;

				TimeSpan ts = (DateTime.Now - this.StartTime);
				var timeLeft = this.TimeLeft - (int)ts.TotalMilliseconds;
				return timeLeft < 0 ? 0 : timeLeft;
			}
		}
	}
}
