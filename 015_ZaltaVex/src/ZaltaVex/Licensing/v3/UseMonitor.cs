/*
 * Counts uses against a UseLimit, starting from the count the limit has stored. For Cumulative
 * limits, each change to the count is written back to the limit.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class UseMonitor
	{
		public event EventHandler UseExpired;

		private void OnUseExpired(EventArgs e)
		{
			if (UseExpired != null)
				UseExpired(this, e);
		}


		private UseLimit _useLimit;
		private int _useCount;

		internal UseMonitor(UseLimit limit)
		{
			_useLimit = limit;
			_useCount = limit.GetStoredUses();
		}

		public UseLimit UseLimit
		{
			get { return _useLimit; }
		}

		public int UseCount
		{
			get { return _useCount; }
		}

		public int UsesRemaining
		{
			get { return Math.Max(0, _useLimit.Uses - _useCount); }
		}

		public bool AddUse()
		{
			// The cap is the extendable value, not Uses. With a cap of 5 and a count of 5, the
			// event fires, false is returned and the count stays 5.
			if (_useCount >= ((IExtendableLimit)_useLimit).ExtendableValue)
			{
				OnUseExpired(EventArgs.Empty);
				return false;
			}

			_useCount++;
			if (_useLimit.UseLimitType == UseLimitType.Cumulative)
				_useLimit.SetStoredUses(_useCount);

			return true;
		}

		public void RemoveUse()
		{
			if (!_useLimit.AllowUseRemove)
				throw new SecureLicenseException("E_CannotReduceUsage");
			
			// Clamped so that repeated removals never drive the count below zero.
			_useCount--;
			if (_useCount < 0)
				_useCount = 0;

			if (_useLimit.UseLimitType == UseLimitType.Cumulative)
				_useLimit.SetStoredUses(_useCount);
		}

		public bool CheckLimitReached(int max)
		{
			// A max of -1 means the extendable value is used as the cap; any other max replaces
			// it, so max 3 with a count of 3 gives true.
			return _useCount >= (max == -1 ? ((IExtendableLimit)_useLimit).ExtendableValue : max);
		}

		internal void Connect(UseLimit limit)
		{
			_useLimit = limit;
		}
	}
}
