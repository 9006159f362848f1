/*
 * Tracks how much of a millisecond budget is left since construction, using -1 to mean no limit.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class Deadline
	{
		private DateTime start;
		private int duration;
		public Deadline(int milliseconds)
		{
			this.duration = milliseconds;
			this.start = DateTime.Now;
		}
		public bool IsExpired
		{
			get
			{
				return this.duration != -1 && this.RemainingMilliseconds == 0;
			}
		}
		public int RemainingMilliseconds
		{
			get
			{
				if (this.duration == -1)
				{
					return -1;
				}
				TimeSpan timeSpan = DateTime.Now - this.start;
				// Example: with a 5000 ms budget and 1200 ms elapsed this gives 3800; after 6000
				// ms it clamps to 0, and IsExpired becomes true.
				int num = this.duration - (int)timeSpan.TotalMilliseconds;
				if (num < 0)
				{
					return 0;
				}
				return num;
			}
		}
	}
}
