/*
 * Tracks how many milliseconds remain of a timeout counted from construction; a timeout of -1
 * means no limit, so RemainingMs returns -1 and IsExpired stays false.
 */
namespace ZaltaVex.Licensing.v3 {
	using System;

	internal sealed class CountdownTimer
	{
		private int timeoutMs;
		private DateTime startTime;

		public CountdownTimer(int timeout) {
			this.timeoutMs = timeout;
			this.startTime = DateTime.Now;
		}

		public bool IsExpired {
			get {
				return ((this.timeoutMs != -1) && (this.RemainingMs == 0));
			}
		}

		public int RemainingMs {
			get {
				if (this.timeoutMs != -1) {
					TimeSpan span = (DateTime.Now - this.startTime);
					long totalMilliseconds = (long)span.TotalMilliseconds;
					// For example, a 500 ms timeout checked after 620 ms gives -120, which is
					// clamped to 0.
					long num2 = this.timeoutMs - totalMilliseconds;
					if (num2 >= 0) {
						return (int)num2;
					}
					return 0;
				}
				return -1;
			}
		}
	}
}
