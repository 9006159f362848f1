/*
 * Counts down from the moment of construction. A maxElapsed of -1 means no limit:
 * RemainingMilliseconds then returns -1 and Expired stays false. Otherwise the remaining time is
 * clamped at zero.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class Deadline
	{
		private DateTime start;
		private int maxElapsed;
		
		public Deadline (int maxElapsed)
		{
			this.maxElapsed = maxElapsed;
			this.start = DateTime.Now;
		}

		public bool Expired { get { return this.maxElapsed != -1 && this.RemainingMilliseconds == 0; } }
		public int RemainingMilliseconds
		{ 
			get {
				if (this.maxElapsed == -1)
					return -1;

			 	DateTime now = DateTime.Now;
				TimeSpan elapsed = now - start;
				int remaining = this.maxElapsed - (int)elapsed.TotalMilliseconds;
				return remaining < 0 ? 0 : remaining;
			}
		}
	}
}
