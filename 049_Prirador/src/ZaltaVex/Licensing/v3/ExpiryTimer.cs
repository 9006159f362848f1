using System;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Measures the time left of a timeout started when the timer is created.
	/// </summary>
	internal sealed class ExpiryTimer
	{
		private DateTime _start;
		private int _timeout;

		/// <summary>
		/// Creates an ExpiryTimer with the given timeout in milliseconds, or -1 for no timeout
		/// </summary>
		/// <param name="timeout"></param>
		public ExpiryTimer(int timeout)
		{
			_timeout = timeout;
			_start = DateTime.Now;
		}

		/// <summary>
		/// Gets whether the timeout has run out
		/// </summary>
		public bool IsExpired
		{
			get { return _timeout != -1 && this.RemainingMilliseconds == 0; }
		}

		/// <summary>
		/// Gets the milliseconds left, 0 when run out, or -1 when there is no timeout
		/// </summary>
		public int RemainingMilliseconds
		{
			get
			{
				if(_timeout == -1)
					return -1;
				TimeSpan elapsed = DateTime.Now - _start;
				// A run-out timeout makes this negative, so it is clamped to 0. For example, a
				// 5000 ms timeout read after 1200 ms gives 3800, and read after 6200 ms gives 0.
				int remaining = _timeout - (int)elapsed.TotalMilliseconds;
				if(remaining < 0)
					return 0;
				return remaining;
			}
		}
	}
}
